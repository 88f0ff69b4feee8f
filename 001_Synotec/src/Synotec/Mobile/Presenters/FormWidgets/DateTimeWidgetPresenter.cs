/*
 * Shared base for date and time form widgets. It reads a minute step from the form element and,
 * when answer data changes, pushes the model's answer into the view. SetAnswer sends a null answer
 * to ClearAnswer and anything else to the subclass's OnSetAnswer. ToAcceptableDateTime checks a
 * time against the step, or moves it forward to fit.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Form.Api;
using NRosa.Xpath;

namespace Synotec.Mobile.Presenters.FormWidgets;

public abstract class DateTimeWidgetPresenter<V> : FormWidgetPresenter<V>
    where V : FormVWidget, new()
{
    public int MinuteInterval { get; set; }

    public virtual DateTime MinimumDate => CoreTime.Now.AddYears(-100);

    protected DateTimeWidgetPresenter(FormEntryPrompt model, FormPR parent) : base(model, parent)
    {
        // Defaults to 1, which accepts every minute. It must not be 0, because
        // ToAcceptableDateTime takes the minute modulo this value.
        MinuteInterval = Model.FormElement.GetAttributeValueInt("minuteInterval", 1);
    }

    protected void SetAnswer()
    {
        if (Model.AnswerValue == null)
        {
            ClearAnswer();
        }
        else
        {
            OnSetAnswer();
        }
    }

    protected abstract void OnSetAnswer();

    /// <summary>
    /// With an interval of 15, a time of 10:07 throws by default, or moves forward one minute at a
    /// time to 10:15. The hour or day rolls over when needed, so 23:58 becomes 00:00 on the next
    /// day.
    /// </summary>
    protected DateTime ToAcceptableDateTime(DateTime value, bool handleInvalidMinutes = false)
    {
        while (value.Minute % MinuteInterval != 0)
        {
            if (!handleInvalidMinutes)
                throw new XPathException(message: string.Format(T.InvalidTimeForInterval,
                    value.ToString(format: "HH:mm"), MinuteInterval.ToString(), Model.DataName));
            else
                value = value.AddMinutes(1);
        }

        return value;
    }

    public override void RefreshWidget(FormElementStateChange changeFlag)
    {
        // None means the answer data changed; every other flag is handled by the base class.
        if (changeFlag == FormElementStateChange.None)
        {
            if (IgnoreDataChange) return;

            SetAnswer();
        }
        else
        {
            base.RefreshWidget(changeFlag);
        }
    }
}
