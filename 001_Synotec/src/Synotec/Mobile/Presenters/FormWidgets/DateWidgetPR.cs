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

public class DateWidgetPR
    : DateTimeWidgetPresenter<DateVWidget>
{
    public DateWidgetPR(FormEntryPrompt model, FormPR parent)
        : base(model, parent) { }

    protected override void InitialiseView()
    {
        base.InitialiseView();

        VView.Date.CornerRadius = ControlRadius(null, null, null, null, null);
        /* Date */
        VView.Date.Set(
            fontSize: _AnswerFontSize,
            dateChanged: v =>
            {
                HandleAnswerChangedOnBgWorker();
            },
           enabledFn: v => !Model.IsReadOnly);
        // The default lower bound is 100 years before now. A "minDate" attribute replaces it
        // completely.
        var minDate = CoreTime.Now.AddYears(-100);
        if (Model.FormElement.Attributes.ContainsKey("minDate"))
        {
            minDate = DateHelper.ParseDate(Model.FormElement.Attributes["minDate"]).Value;
        }
        // The minimum is set before SetAnswer, so the stored answer is loaded into a picker that
        // already has its bound.
        VView.Date.Minimum = minDate;
        /* Initial value */
        SetAnswer();
    }

    /// <summary>
    /// Gets the correct value/state into the UI based on the answer value.
    /// </summary>
    protected override void OnSetAnswer()
    {
        // The stored date is shown as it is, with no local-time conversion. A missing answer
        // throws here and is not wrapped.
        var value = (DateTime)(Model.AnswerValue as DateData)!.Value!;
        VView.Date.Selected = value;
    }

    /// <summary>
    /// Get's the current widget value converted to a ODK IAnswerData instance.
    /// This is used when saving the answers into the form.
    /// </summary>
    /// <returns></returns>
    public override IAnswerData GetAnswer() => new DateData(VView.Date.Selected);

    /// <summary>
    ///Clears the answer on the widget.
    /// </summary>
    public override void ClearAnswer()
    {
        // The change is reported so the saved answer follows the reset value.
        VView.Date.Selected = CoreTime.Now;
        HandleAnswerChangedOnBgWorker();
    }
}
