// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Print;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    /// <summary>
    /// A web view that renders nothing and fetches nothing: loading a URL or HTML puts it in the history and, on the
    /// main thread, runs the page events a device would (page started, progress 100, title, page finished). The
    /// title is the HTML's &lt;title&gt;, else the URL. <see cref="Url"/> shows the host what is loaded.
    /// </summary>
    public class WebView : ViewGroup
    {
        const string Blank = "about:blank";

        sealed class Page
        {
            public string Url;
            public string Html;
            public string Title;
        }

        readonly List<Page> history = new List<Page>();
        int index = -1;
        WebViewClient client = new WebViewClient();
        WebChromeClient chromeClient = new WebChromeClient();

        public WebView(Context context) : base(context)
        {
        }

        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public WebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr)
        {
        }

        public WebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        protected WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();

        /// <summary>The URL of the current page (null before anything was loaded).</summary>
        public string Url => index < 0 ? null : history[index].Url;

        /// <summary>The current page's title.</summary>
        public string Title => index < 0 ? null : history[index].Title;

        public void SetWebViewClient(WebViewClient client)
        {
            this.client = client ?? new WebViewClient();
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            chromeClient = client ?? new WebChromeClient();
        }

        public void LoadUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            Open(new Page { Url = url, Title = url });
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            var html = data ?? "";
            var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var url = string.IsNullOrEmpty(baseUrl) ? Blank : baseUrl;
            Open(new Page { Url = url, Html = html, Title = match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : url });
        }

        public bool CanGoBack() => index > 0;

        public void GoBack()
        {
            if (!CanGoBack())
                return;
            index--;
            RunPageEvents(history[index]);
        }

        /// <summary>A print adapter for the current page (its HTML, or its URL).</summary>
        public PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName)
        {
            var page = index < 0 ? null : history[index];
            return new PrintDocumentAdapter(documentName, page?.Url, page?.Html);
        }

        void Open(Page page)
        {
            if (index < history.Count - 1)
                history.RemoveRange(index + 1, history.Count - index - 1);
            history.Add(page);
            index = history.Count - 1;
            RunPageEvents(page);
        }

        void RunPageEvents(Page page)
        {
            MainThread.Post(() =>
            {
                // A load that another one replaced before it ran is dropped, as a stopped load is.
                if (IsDisposed || index < 0 || history[index] != page)
                    return;
                client.OnPageStarted(this, page.Url, null);
                chromeClient.OnProgressChanged(this, 100);
                chromeClient.OnReceivedTitle(this, page.Title);
                client.OnPageFinished(this, page.Url);
            });
        }
    }
}
