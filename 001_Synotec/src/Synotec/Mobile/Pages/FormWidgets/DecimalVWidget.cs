/*
 * Decimal question widget. GetAnswerBox returns the numeric Answer box found in the layout, or a
 * new VNumericTextBox named Answer that is not added to the widget when none is found.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.Presenters.FormWidgets;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class DecimalVWidget : FormVWidget, ITextVWidget
    {
        public UI.VNumericTextBox Answer => Find<UI.VNumericTextBox>();
        public UI.VTextBox GetAnswerBox() => Answer ?? new UI.VNumericTextBox(nameof(Answer));
    }
}
