/*
 * Subclasses the Android WebView to turn on JavaScript and DOM storage and to expose page events
 * as Action properties. A WebViewClient subclass reports page start, finish and main-frame errors,
 * and it decides which links leave the WebView. A WebChromeClient subclass reports progress and
 * title changes. Both clients reach the wrapper by casting the view they receive, so they raise
 * nothing for other WebView types.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Webkit;
using Synotec.Common.Utils;
using Java.Lang;
using static Android.Net.Http.SslCertificate;
using Exception = System.Exception;

namespace Synotec.Mobile.UI;

public class WebViewWrapper : WebView
{
    public Action OnPageLoadFinished { get; set; }
    public Action OnPageLoadStarted { get; set; }
    public Action<string> OnPageLoadFailed { get; set; }
    public Action<string> OnTitleChanged { get; set; }
    public Action<int> OnLoadingProgressChanged { get; set; }

    /// <summary>
    /// Field initializers run before any constructor body, so both clients exist when Init installs
    /// them; each wrapper owns its own pair.
    /// </summary>
    private readonly InAppWebViewClient _webViewClient = new();
    private readonly InAppWebChromeClient _webChromeClient = new();

	/// <summary>
	/// Every constructor, including the JNI handle one, runs Init, so the settings and clients are
	/// the same however the view is created.
	/// </summary>
	public WebViewWrapper(Context context) : base(context) =>
        Init();

	protected WebViewWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) =>
        Init();

	public WebViewWrapper(Context context, IAttributeSet attrs) : base(context, attrs) =>
        Init();

	public WebViewWrapper(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) =>
        Init();
 
	public WebViewWrapper(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr, privateBrowsing) =>
        Init();

	public WebViewWrapper(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) =>
        Init();

	void Init()
	{
		Settings.JavaScriptEnabled = true;
		Settings.DomStorageEnabled = true;
		SetWebViewClient(_webViewClient);
		SetWebChromeClient(_webChromeClient);
	}
}

public class InAppWebViewClient : WebViewClient
{
    public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
    {
        var url = request.Url.ToString();

        // Check for blob URLs first - let WebView handle these directly
        if (SharedUtils.IsBlobUrl(url))
        {
            return false; // Let the WebView handle blob URLs
        }

		// Links that are neither blob nor http(s) are handed to another app through an ACTION_VIEW
		// intent and are never loaded here.
		if (!SharedUtils.IsHttpUrl(url))
		{
			try
			{
				var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
				view.Context.StartActivity(intent);
				return true;
			}
			catch (ActivityNotFoundException)
			{
				(view as WebViewWrapper)?.OnPageLoadFailed?.Invoke(url);
                // When no app can take the link, the URL itself is sent as the failure message,
                // and returning true still keeps the WebView from loading it; other exception
                // types are not caught.
                return true;
			}
		}

		// An http(s) link is left to the WebView, which loads it once.
		return false;
	}

    public override void OnPageStarted(WebView view, string url, Bitmap favicon)
    {
        base.OnPageStarted(view, url, favicon);
        (view as WebViewWrapper)?.OnPageLoadStarted?.Invoke();
    }

    public override void OnPageFinished(WebView view, string url)
    {
        base.OnPageFinished(view, url);
        (view as WebViewWrapper)?.OnPageLoadFinished?.Invoke();
    }

    public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
    {
        base.OnReceivedError(view, request, error);
        // Only failures of the main page are reported; errors for sub-resources such as images or
        // scripts are not passed on.
        if (request != null && request.IsForMainFrame)
            (view as WebViewWrapper)?.OnPageLoadFailed?.Invoke(error.Description);
    }
}

public class InAppWebChromeClient : WebChromeClient
{
    public override void OnProgressChanged(WebView view, int newProgress)
    {
        base.OnProgressChanged(view, newProgress);
        (view as WebViewWrapper)?.OnLoadingProgressChanged?.Invoke(newProgress);
    }

    public override void OnReceivedTitle(WebView view, string title)
    {
        // After the base call, the view's Title property is forwarded rather than the title
        // argument.
        base.OnReceivedTitle(view, title);
        (view as WebViewWrapper)?.OnTitleChanged?.Invoke(view?.Title);
    }
}
