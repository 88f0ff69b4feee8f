/*
 * Builds a time form field whose picker placement depends on the display type: a half-width picker
 * in the header for Horizontal, a bare VTimePicker in the body for FlowLayout, and a padded
 * full-width inline picker for every other value. The Time getter finds whichever picker was
 * built, by the shared nameof(Time) name.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class TimeVWidget : FormVWidget
    {
        public VTimePickerBase Time
        {
            get { return Find<VTimePickerBase>(nameof(Time)); }
        }

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);

            // Horizontal is checked first and returns early, so the final else takes Vertical and
            // any other display type.
            if (displayType == WidgetDisplayType.Horizontal)
            {
                //Vertical - Horizontal
                HeaderLayout.Add(new VLayout
                {
                    Flex = { Width = 0.5f, Justify = FlexAlign.End, AlignItems = FlexAlign.End },
                    Children =
                    {
                        new VTimePicker(nameof(Time))
                    },
                });
                return;
            }
            // Unlike the date widget's flow branch, the picker is added directly, with no wrapping
            // column layout.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                //Flow
                Add(new VTimePicker {Name = nameof(Time)});
            }
            else
            {
                //Vertical
                Add(new VLayout
                {
                    Flex = { Direction = FlexDirection.Column },
                    Children =
                    {
                        new VTimeInlinePicker
                        {
                            Name = nameof(Time),
                            Flex =
                            {
                                Width = 1,
                                Padding = new FlexSpacing(5, 10)
                            }
                        },
                    },
                });
            }
        }
    }
}
