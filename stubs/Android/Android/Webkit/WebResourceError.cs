// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Webkit
{
    /// <summary>Why a web view could not load a resource.</summary>
    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }
}
