/*
 * Adds a container for option buttons after the base form widget layout; CreateLayout leaves it
 * empty, and the OptionBtns property finds it by name.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class StepVWidget : FormVWidget
    {
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            // Flow layout sets the container's name in the initializer and makes it a centred
            // column capped at MAX_FLOW_BUTTON_WIDTH.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                Add(new VLayout<VButton>
                {
                    Name = nameof(OptionBtns),
                    Flex = {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        MaxWidth = MAX_FLOW_BUTTON_WIDTH,
                    }
                });
            }
            else
            {
                // Every display type other than FlowLayout takes this branch, which passes
                // nameof(OptionBtns) to the constructor and spaces the buttons evenly with a top
                // and bottom margin of 4.
                Add(new VLayout<VButton>(nameof(OptionBtns))
                {
                    Flex = {
                        Margin = FlexExtensions.TopBottom(4),
                        Justify = FlexAlign.SpaceEvenly,
                    }
                });
            }
        }

        /// <summary>
        /// OptionBtns calls Find with nameof(OptionBtns) on every read.
        /// </summary>
        public VLayout<VButton> OptionBtns => Find<VLayout<VButton>>(nameof(OptionBtns));
    }
}
