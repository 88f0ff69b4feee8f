// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Org.Json
{
    /// <summary>org.json.JSONException: thrown for text that is not a JSON object.</summary>
    public class JSONException : Java.Lang.Exception
    {
        public JSONException(string message) : base(message)
        {
        }
    }
}
