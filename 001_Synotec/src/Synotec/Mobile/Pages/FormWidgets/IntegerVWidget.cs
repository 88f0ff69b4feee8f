/*
 * Integer question widget. GetAnswerBox returns the numeric Answer box if found, or a new,
 * unattached VNumericTextBox named Answer.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.Presenters.FormWidgets;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class IntegerVWidget : FormVWidget, ITextVWidget
    {
        public UI.VNumericTextBox Answer => Find<UI.VNumericTextBox>();
        public UI.VTextBox GetAnswerBox() => Answer ?? new UI.VNumericTextBox(nameof(Answer));     
    }
}
