/*
 * Shows a browsable web page as a visual element on top of WebViewWrapper. Setting WebAddress
 * reaches the native view through SetNativeProperty, and LoadUrl and GoBack go through queued
 * calls handled in InvokeNative. CanGoBack calls InvokeNative directly to get its answer. Attach
 * forwards the wrapper's native events (start, finish, failure, title, progress) to the virtual
 * On* methods, which record a UI event and schedule the matching handler.
 */
using Android.Content;
using Android.Webkit;
using System;
using System.Runtime.CompilerServices;
using AVView = Android.Views.View;

namespace Synotec.Mobile.UI;

public class VWebView : VVisualElement
{
    public bool CanShowBusyOverlay { get; private set; } = true;

    public override AVView ToNative()
    {
        var htmlView = new WebViewWrapper(GetContext());
        Attach(htmlView);
        return htmlView;
    }

	public override void Attach(AVView element, bool isReuse = false)
	{
		base.Attach(element, isReuse);
		if (NativeView is not WebViewWrapper nv) return;
        // Each wrapper callback is overwritten on every Attach, so events go to the element most
        // recently attached to that wrapper.
        nv.OnPageLoadFinished = () =>
        {
            OnPageLoadFinished();
        };
        nv.OnPageLoadStarted = () =>
        {
            OnPageLoadStarted();
        };
        nv.OnPageLoadFailed = (error) =>
        {
            OnPageLoadFailed(error);
        };
        nv.OnTitleChanged = (title) =>
        {
            OnTitleChanged(title);
        };
        nv.OnLoadingProgressChanged = (newProgress) =>
        {
            OnLoadingProgressChanged(newProgress);
        };

        UpdateUI();
	}

	protected void NavigateTo(string url)
	{
		// With no attached wrapper the call does nothing; an exception thrown by LoadUrl is
		// reported as a page load failure with its message instead of propagating.
		if (NativeView is not WebViewWrapper nv) return;
		try
		{
			nv.LoadUrl(url);
		}
		catch (Exception e)
		{
			OnPageLoadFailed(e.Message);
		}
	}

	public override void OnDetachNative()
	{
		if (NativeView is WebViewWrapper wrapper)
			wrapper.Dispose();
		base.OnDetachNative();
	}

    public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
    {
        if (base.SetNativeProperty(propertyName))
            return true;

        if (NativeView is not WebViewWrapper)
            return false;

        // A change of WebAddress navigates the attached view to the new address.
        if (propertyName == nameof(WebAddress))
        {
            NavigateTo(WebAddress);
            return true;
        }

        return false;
    }

	public override bool InvokeNative(object[] parameters, string methodName)
	{
		if (base.InvokeNative(parameters, methodName))
			return true;

		if (NativeView is not WebViewWrapper wv)
            return false;

		switch (methodName)
		{
			case nameof(LoadUrl):
				// parameters[0] comes from the one-element array built in LoadUrl; a value that is
				// not a string becomes null here.
				NavigateTo(parameters[0] as string);
				return true;
			case nameof(GoBack):
				// When the page has no history left, the back request is passed on to app
				// navigation, so this case reports true either way.
				if (wv.CanGoBack())
				{
					wv.GoBack();
					return true;
				}
				else
				{
					AppConfig.Navigation.QueueGoBack();
					return true;
				}

			case nameof(CanGoBack):
				return wv.CanGoBack();
		}

		return false;
	}


	public string WebAddress { get; set; }

	public Action<string> PageLoadFailed { get; set; }

	public virtual void OnPageLoadFailed(string error)
	{
		RecordUIEvent();
		if (PageLoadFailed == null) return;
		ScheduleInput(() =>
		{
			PageLoadFailed?.Invoke(error);
		});
	}

	public Action PageLoadStarted { get; set; }

	public virtual void OnPageLoadStarted()
	{
		RecordUIEvent();
		if (PageLoadStarted == null) return;
		ScheduleInput(() =>
		{
			PageLoadStarted?.Invoke();
		});
	}

	public Action PageLoadFinished { get; set; }

	public virtual void OnPageLoadFinished()
	{
		RecordUIEvent();
		if (PageLoadFinished == null) return;
		ScheduleInput(() =>
		{
			PageLoadFinished?.Invoke();
		});
	}

	public Action<string> TitleChanged { get; set; }

	public virtual void OnTitleChanged(string pageTitle)
	{
		RecordUIEvent();
		if (TitleChanged == null) return;
		ScheduleInput(() =>
		{
			TitleChanged?.Invoke(pageTitle);
		});
	}
	public Action<double> LoadingProgressChanged { get; set; }

	/// <summary>
	/// Receives the wrapper's integer progress, which Android reports from 0 to 100, widened to
	/// double.
	/// </summary>
	public virtual void OnLoadingProgressChanged(double percentage)
	{
		RecordUIEvent();
		if (LoadingProgressChanged == null) return;
		ScheduleInput(() =>
		{
			LoadingProgressChanged?.Invoke(percentage);
		});
	}

	public void LoadUrl(string url)
	{
		object[] parameters = [url];
		QueueNativeCall(parameters);
	}

	public bool CanGoBack()
	{
		// Called synchronously rather than queued so the value can be returned; with no wrapper
		// attached and no base handling it returns false.
		return InvokeNative(null, nameof(CanGoBack));
	}

	public void GoBack()
	{
        QueueNativeCall();
	}

	/// <summary>
	/// Null arguments keep the current values, so handlers cannot be cleared through Set; it
	/// returns this so calls can be chained.
	/// </summary>
	public VWebView Set(String webAddress = default, Action<double> loadingProgressChanged = default, Action<string> titleChanged = default, Action pageLoadStarted = default, Action pageLoadFinished = default, Action<string> pageLoadFailed = default)
	{
        WebAddress = webAddress ?? WebAddress;
        LoadingProgressChanged = loadingProgressChanged ?? LoadingProgressChanged;
        TitleChanged = titleChanged ?? TitleChanged;
        PageLoadStarted = pageLoadStarted ?? PageLoadStarted;
        PageLoadFinished = pageLoadFinished ?? PageLoadFinished;
        PageLoadFailed = pageLoadFailed ?? PageLoadFailed;

		return this;
	}
}
