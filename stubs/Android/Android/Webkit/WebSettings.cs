// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Webkit
{
    /// <summary>A web view's settings.</summary>
    public class WebSettings : Java.Lang.Object
    {
        internal WebSettings()
        {
        }

        public bool JavaScriptEnabled { get; set; }

        public bool DomStorageEnabled { get; set; }
    }
}
