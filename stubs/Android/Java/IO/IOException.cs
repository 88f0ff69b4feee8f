// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.IO
{
    /// <summary>java.io.IOException.</summary>
    public class IOException : Java.Lang.Exception
    {
        public IOException()
        {
        }

        public IOException(string message) : base(message)
        {
        }
    }
}
