// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Webkit
{
    /// <summary>Told of a web view's progress and page title; the defaults do nothing.</summary>
    public class WebChromeClient : Java.Lang.Object
    {
        public WebChromeClient()
        {
        }

        public virtual void OnProgressChanged(WebView view, int newProgress)
        {
        }

        public virtual void OnReceivedTitle(WebView view, string title)
        {
        }
    }
}
