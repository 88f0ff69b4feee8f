/*
 * Shows a form prompt's date-time answer as two pickers, one for the date and one for the time,
 * and merges them into a single answer. InitialiseView sets up both pickers so that any change
 * calls HandleAnswerChangedOnBgWorker and read-only prompts cannot be edited, then calls SetAnswer
 * to load the stored value. Loading converts the stored value with CoreTime.ToLocalTime, adjusts
 * it, and writes it to both pickers. GetAnswer rebuilds the value from the date picker's day and
 * the time picker's clock time.
 */
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Utils;
using NRosa.Form;
using NRosa.Form.Api;
using Org.Json;
using ZXing;
using CoreTime = Synotec.Common.CoreTime;

namespace Synotec.Mobile.Presenters.FormWidgets;

public class DateTimeWidgetPR :
    DateTimeWidgetPresenter<DateTimeVWidget>
{
    public DateTimeWidgetPR(FormEntryPrompt model, FormPR parent)
        : base(model, parent) { }

    protected override void InitialiseView()
    {
        base.InitialiseView();

        // The corner radius is left unchanged in form review display.
        if (DisplayType != WidgetDisplayType.FormReview)
        {
            VView.Container.CornerRadius =
                ControlRadius(
                    null, null, null, null, null);
        }
        /* Date */
        VView.Date.Set(
            fontSize: _AnswerFontSize,
            dateChanged: v =>
            {
                HandleAnswerChangedOnBgWorker();
            },
            enabledFn: v => !Model.IsReadOnly);
        /* Time */
        VView.Time.Set(
            null,
            fontSize: _AnswerFontSize,
            display24Hour: Model.FormElement.GetAttributeValue("displayKind") == "24",
            minuteInterval: MinuteInterval,
            timeChanged: v =>
            {
                HandleAnswerChangedOnBgWorker();
            },
            enabledFn: v => !Model.IsReadOnly);

        SetAnswer();
    }

    private DateTime GetSelected()
    {
        var date = VView.Date.Selected;
        var time = VView.Time.Selected;
        // Year, month and day come only from the date picker, and hour, minute and second come
        // only from the time picker, so each picker's unused part is ignored; the result is marked
        // Local.
        return new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second, DateTimeKind.Local);
    }
    /// <summary>
    /// Get's the current widget value converted to a ODK IAnswerData instance.
    /// This is used when saving the answers into the form.
    /// </summary>
    /// <returns></returns>
    public override IAnswerData GetAnswer() => new DateTimeData(GetSelected());

    private void SetSelectedDateTime(DateTime value, bool handleInvalidMinutes = false)
    {
        // Both pickers receive the same adjusted value; invalid-minute handling is requested only
        // by ClearAnswer.
        value = ToAcceptableDateTime(value, handleInvalidMinutes);
        VView.Time.Selected = value;
        VView.Date.Selected = value;
    }
    /// <summary>
    /// Gets the correct value/state into the UI based on the answer value.
    /// </summary>
    protected override void OnSetAnswer()
    {
        try
        {
            var utcTime = (DateTime)(Model.AnswerValue as DateTimeData)!.Value!;
            SetSelectedDateTime(CoreTime.ToLocalTime(utcTime));
        }
        catch (NRosa.Xpath.XPathException) { throw; } //Bubble up if happens
        catch (Exception)
        {
            // Any other failure, such as the answer not being DateTimeData, becomes an
            // XPathException naming the field; an XPathException is rethrown unchanged by the
            // catch above.
            throw new NRosa.Xpath.XPathException($"Could not calculate Date/Time for '{Model.DataName}'");
        }
    }
    /// <summary>
    ///Clears the answer on the widget.
    /// </summary>
    public override void ClearAnswer()
    {
        SetSelectedDateTime(CoreTime.Now, handleInvalidMinutes: true);
        HandleAnswerChangedOnBgWorker();
    }
}
