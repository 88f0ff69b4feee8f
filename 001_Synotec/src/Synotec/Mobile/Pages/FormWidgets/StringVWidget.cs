/*
 * Text question widget. GetAnswerBox returns the Answer text box if found, or a new, unattached
 * VTextBox named Answer.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.Presenters.FormWidgets;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class StringVWidget : FormVWidget, ITextVWidget
    {
        public UI.VTextBox Answer => Find<UI.VTextBox>();
        public UI.VTextBox GetAnswerBox() => Answer ?? new UI.VTextBox(nameof(Answer));
    }
}
