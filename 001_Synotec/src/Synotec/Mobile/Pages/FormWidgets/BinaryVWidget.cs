/*
 * Base class for form widgets with an action layout, a control layout and a clear button, which it
 * exposes by lookup. It also defines VBinaryButton, a button whose text and spacing depend on
 * horizontal or vertical placement.
 */
using System.Linq;
using Android.Graphics;
using static Synotec.Mobile.UI.FlexExtensions;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class BinaryVWidget : FormVWidget
    {
        public const float MAX_BUTTON_WIDTH = 370;

        public class VBinaryButton : UI.VButton
        {
            /// <summary>
            /// Only one of the two names is used, depending on displayHorizontal. The other may be
            /// left null.
            /// </summary>
            public VBinaryButton(bool displayHorizontal, string horizontalName = null, string verticalName = null)
            {
                if (displayHorizontal == true)
                {
                    Text = horizontalName;
                    Flex.Margin = 10.AllButLeft(0);
                }
                else
                {
                    Text = verticalName;
                    Flex.AlignSelf = UI.FlexAlign.Stretch;
                    Flex.MaxWidth = MAX_BUTTON_WIDTH;
                    // Evaluated from the parent's current children. Only the last visible
                    // VBinaryButton gets 10 on all sides; earlier ones drop the bottom margin, so
                    // stacked buttons are spaced by a single gap.
                    Flex.MarginFn = () => Parent.Children.Where(c => c is VBinaryButton && c.Visible).LastOrDefault() == this ? 10.All() : 10.AllButBottom();
                }
            }
        }

        public UI.VLayout ActionLayout => Find<UI.VLayout>();
        public UI.VLayout ControlLayout => Find<UI.VLayout>();
        public UI.VButton ClearBtn => Find<UI.VButton>();
    }
}
