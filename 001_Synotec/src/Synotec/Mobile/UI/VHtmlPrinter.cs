/*
 * Prints generated HTML through the Android print framework, using a web view as the renderer.
 * Print only queues a native call. When that call runs, InvokeNative loads the template into the
 * web view. The page-finished callback wired in Attach then builds a print adapter and hands it to
 * the PrintManager under JobName. Load failures go to ErrorOccurred through ScheduleInput. The
 * HTML comes from GeneratedTemplateFn when it is set, otherwise from the stored string.
 */
using Android.Content;
using Android.Print;
using Android.Webkit;
using System;
using System.Runtime.CompilerServices;
using AVView = Android.Views.View;

namespace Synotec.Mobile.UI;

public class VHtmlPrinter : VVisualElement
{
    protected string _GeneratedTemplate;

    public PrintJob PrintJob { get; private set; }

    public override AVView ToNative()
    {
        var htmlPrintContainer = new WebViewWrapper(GetContext());
        Attach(htmlPrintContainer);
        return htmlPrintContainer;
    }

    public override void Attach(AVView element, bool isReuse = false)
    {
        base.Attach(element, isReuse);
        if (NativeView is not WebViewWrapper wv) return;

        // Page load errors reach ErrorOccurred through OnErrorOccurred, including non-http links
        // that no app can open, which the wrapper reports with the URL as the message.
        wv.OnPageLoadFailed = (error) =>
        {
            OnErrorOccurred(error);
        };

        // Every finished load in this view starts a new print job with default print attributes;
        // PrintJob stays null if the print service is not a PrintManager.
        wv.OnPageLoadFinished = () =>
        {
            var printAdapter = wv.CreatePrintDocumentAdapter(JobName);
            var printManager = wv.Context.GetSystemService(Context.PrintService) as PrintManager;
            PrintJob = printManager?.Print(JobName, printAdapter, new PrintAttributes.Builder().Build());
        };

        UpdateUI();
    }

    public override bool InvokeNative(object[] parameters, string methodName)
    {
        if (base.InvokeNative(parameters, methodName))
            return true;

        if (NativeView is not WebView wv)
            return false;

        if (methodName == nameof(Print))
        {
            // Printing does not start here but later, when this load finishes and the
            // OnPageLoadFinished callback set in Attach fires.
            wv.LoadDataWithBaseURL(string.Empty, GeneratedTemplate, "text/html", "UTF-8", null);
            return true;
        }

        return false;
    }

    public override void OnDetachNative()
    {
        // The wrapper is disposed before the base detach runs.
        if (NativeView is WebViewWrapper wrapper)
            wrapper.Dispose();
        base.OnDetachNative();
    }

    public String GeneratedTemplatePath { get; set; }
    public String GeneratedTemplate
    {
        // A set GeneratedTemplateFn wins over any assigned value and is evaluated again on every
        // read, with this element as its argument.
        get => GeneratedTemplateFn == null ? _GeneratedTemplate : GeneratedTemplateFn(this);
        set => AssignAndSet(ref _GeneratedTemplate, value);
    }

    public Func<VVisualElement, String> GeneratedTemplateFn { get; set; }

    public string JobName { get; set; }


    private bool IsPrintPending { get; set; }

    public Action CancelOccurred { get; set; }

    public void OnCancelOccurred()
    {
        RecordUIEvent();
        // The handler is read again with ?. when the scheduled action runs, so clearing it after
        // scheduling means it is not called.
        if (CancelOccurred != null)
            ScheduleInput(() =>
            {
                CancelOccurred?.Invoke();
            });
    }

    public Action PrintOccurred { get; set; }

    public void OnPrintOccurred()
    {
        RecordUIEvent();
        if (PrintOccurred != null)
            ScheduleInput(() =>
            {
                PrintOccurred?.Invoke();
            });
    }


    public Action<string> ErrorOccurred { get; set; }

    public void OnErrorOccurred(string message)
    {
        RecordUIEvent();
        if (ErrorOccurred != null)
            ScheduleInput(() =>
            {
                ErrorOccurred?.Invoke(message);
            });
    }

    public void Print()
    {
        QueueNativeCall(nameof(Print));
    }
    /// <summary>
    /// Each argument left null keeps the current value, so Set can add or replace settings but
    /// never clear them; it returns this so calls can be chained.
    /// </summary>
    public VHtmlPrinter Set(String jobName = default, Func<VVisualElement, String> generatedTemplateFn = default, String generatedTemplatePath = default, Action printOccured = default, Action cancelOccured = default, Action<string> errorOccurred = default)
    {
        JobName = jobName ?? JobName;
        GeneratedTemplateFn = generatedTemplateFn ?? GeneratedTemplateFn;
        GeneratedTemplatePath = generatedTemplatePath ?? GeneratedTemplatePath;
        PrintOccurred = printOccured ?? PrintOccurred;
        CancelOccurred = cancelOccured ?? CancelOccurred;
        ErrorOccurred = errorOccurred ?? ErrorOccurred;

        return this;
    }
}
