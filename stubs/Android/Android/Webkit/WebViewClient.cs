// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Webkit
{
    /// <summary>Told of a web view's page loads; the defaults do nothing.</summary>
    public class WebViewClient : Java.Lang.Object
    {
        public WebViewClient()
        {
        }

        /// <summary>False lets the web view load the URL itself.</summary>
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return false;
        }

        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }
    }
}
