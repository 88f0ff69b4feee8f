/*
 * Declares the child controls of a choice question: drop-down picker, checkbox list, more-info
 * label, option button row, search box and barcode button, each found by lookup. The class
 * overrides no layout, so FormVWidget.CreateLayout does not create any of these controls.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using Synotec.Mobile.Pages.FormWidgets;
using ServiceStack.Text;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /*
     *   HeaderLayout
     *      QuestionLayout
     *          TitleText
     *          HelpText
     *      DropDown
     *      ChoiceList     <== contains a set of switches   
     *   SearchBox
     *   BarcodeBtn
     */
    public class ChoiceVWidget : FormVWidget
    {
        public UI.VPicker DropDown => Find<UI.VPicker>();
        public UI.VLayout<UI.VCheckBoxListItem> ChoiceList => Find<UI.VLayout<UI.VCheckBoxListItem>>();
        public UI.VLabel MoreInfo => Find<UI.VLabel>();
        public UI.VLayout<UI.VButton> OptionBtns => Find<UI.VLayout<UI.VButton>>();
        /// <summary>
        /// The new modifier hides any inherited SearchBox member when the widget is used through
        /// this type.
        /// </summary>
        public new UI.VTextBox SearchBox => Find<UI.VTextBox>();
        public UI.VButton BarcodeBtn => Find<UI.VButton>();
    }
}
