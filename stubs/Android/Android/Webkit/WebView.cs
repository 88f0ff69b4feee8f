// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Print;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
    /// <summary>
    /// A web view that renders nothing: loading a URL or HTML puts it in the history and, on the main thread, runs the
    /// page events a device would (page started, progress 100, title, page finished). An http(s) URL is fetched first,
    /// as a browser asks for a page (redirects followed, cookies kept); a failed fetch (no such host, no network)
    /// goes to the client's OnReceivedError before the page finishes. The title is the HTML's &lt;title&gt;, else the
    /// URL. <see cref="Url"/> shows the host what is loaded.
    /// </summary>
    public class WebView : ViewGroup
    {
        const string Blank = "about:blank";

        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static WebView()
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Linux; Android 14; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/120.0.0.0 Mobile Safari/537.36");
            http.DefaultRequestHeaders.Accept.ParseAdd("text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
        }

        sealed class Request : Java.Lang.Object, IWebResourceRequest
        {
            public Android.Net.Uri Url { get; set; }
            // Only whole pages are loaded here, no sub-resources.
            public bool IsForMainFrame => true;
        }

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
            var url = string.IsNullOrEmpty(baseUrl) ? Blank : baseUrl;
            Open(new Page { Url = url, Html = html, Title = TitleOf(html, url) });
        }

        static string TitleOf(string html, string url)
        {
            var match = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim()) : url;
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
            if (page.Html == null && (page.Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || page.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                Fetch(page);
            else
                RunPageEvents(page);
        }

        /// <summary>Page started, then the page asked for on a worker thread; its HTML and title (or the error) come back on the main thread.</summary>
        void Fetch(Page page)
        {
            MainThread.Post(() =>
            {
                if (!IsDisposed && index >= 0 && history[index] == page)
                    client.OnPageStarted(this, page.Url, null);
            });
            Task.Run(async () =>
            {
                string html = null, error;
                try
                {
                    using var response = await http.GetAsync(page.Url);
                    // an HTTP error status still shows the page the server sent
                    html = await response.Content.ReadAsStringAsync();
                    error = null;
                }
                catch (TaskCanceledException)
                {
                    error = "net::ERR_TIMED_OUT";
                }
                catch (Exception e)
                {
                    var reason = (e as HttpRequestException)?.HttpRequestError;
                    error = reason == HttpRequestError.NameResolutionError ? "net::ERR_NAME_NOT_RESOLVED"
                        : reason == HttpRequestError.ConnectionError ? "net::ERR_CONNECTION_REFUSED" : "net::ERR_FAILED";
                }
                MainThread.Post(() =>
                {
                    if (IsDisposed || index < 0 || history[index] != page)
                        return;
                    if (error != null)
                        client.OnReceivedError(this, new Request { Url = Android.Net.Uri.Parse(page.Url) }, new WebResourceError(error));
                    else
                    {
                        page.Html = html;
                        page.Title = TitleOf(html, page.Url);
                        chromeClient.OnProgressChanged(this, 100);
                        chromeClient.OnReceivedTitle(this, page.Title);
                    }
                    client.OnPageFinished(this, page.Url);
                });
            });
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
