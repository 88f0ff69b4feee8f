using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using Synotec.Common;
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

namespace Synotec.Mobile.Presenters.FormWidgets;

public class TimeWidgetPR
    : DateTimeWidgetPresenter<TimeVWidget>
{
    public TimeWidgetPR(FormEntryPrompt model, FormPR parent)
        : base(model, parent) { }

    protected override void InitialiseView()
    {
        base.InitialiseView();

        VView.Time.CornerRadius = ControlRadius(null, null, null, null, null);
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

        // Runs after the picker is configured, so the interval and clock mode already apply to the
        // loaded value.
        SetAnswer();
    }

    /// <summary>
    /// Gets the correct value/state into the UI based on the answer value.
    /// </summary>
    protected override void OnSetAnswer()
    {
        var value = (DateTime)(Model.AnswerValue as TimeData)!.Value!;

        // Only the hour and minute are kept, added onto DateUtils.IrrelevantDateTime so the stored
        // date part has no effect. A stored value of 14:37:52 becomes that base plus 14h 37m, then
        // adjusted.
        VView.Time.Selected = ToAcceptableDateTime(DateUtils.IrrelevantDateTime.AddHours(value.Hour).AddMinutes(value.Minute));
    }
    /// <summary>
    /// Get's the current widget value converted to a ODK IAnswerData instance.
    /// This is used when saving the answers into the form.
    /// </summary>
    /// <returns></returns>
    public override IAnswerData GetAnswer() => new TimeData(VView.Time.Selected);
    /// <summary>
    ///Clears the answer on the widget.
    /// </summary>
    public override void ClearAnswer()
    {
        var now = CoreTime.Now;
        // Clearing rebuilds now's hour and minute the same way, but with handleInvalidMinutes set,
        // as the other widgets do when cleared.
        VView.Time.Selected = ToAcceptableDateTime(DateUtils.IrrelevantDateTime.AddHours(now.Hour).AddMinutes(now.Minute), true);
        HandleAnswerChangedOnBgWorker();
    }
}
