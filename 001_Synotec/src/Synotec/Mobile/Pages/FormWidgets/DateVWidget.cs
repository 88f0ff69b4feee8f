/*
 * Builds a date form field whose picker placement depends on the display type: a half-width picker
 * in the header for Horizontal, a standalone picker in a column for FlowLayout, and a full-width
 * inline picker for every other value. The Date getter finds whichever picker was built, by the
 * shared nameof(Date) name.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class DateVWidget : FormVWidget
    {
        /// <summary>
        /// The getter asks Find for VDatePickerBase, so the same lookup is used whether the layout
        /// built a VDatePicker or a VDateInlinePicker.
        /// </summary>
        public VDatePickerBase Date
        {
            get { return Find<VDatePickerBase>(nameof(Date)); }
        }

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);

            // Horizontal is tested first and returns early. The final else therefore takes
            // Vertical and any other display type.
            if (displayType == WidgetDisplayType.Horizontal)
            {
                HeaderLayout.Add(new VLayout
                {
                    Flex = { Width = 0.5f, Justify = FlexAlign.End, AlignItems = FlexAlign.End },
                    Children =
                    {
                        new VDatePicker(nameof(Date))
                    },
                });
                return;
            }
            // Here the picker gets its name through the Name initializer. The Horizontal branch
            // instead passes nameof(Date) to the constructor.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                Add(new VLayout()
                {
                    Flex = {Direction = FlexDirection.Column},
                    Children =
                    {                        
                        new VDatePicker {Name = nameof(Date)}
                    },
                });
            }
            else
            {
                //Vertical
                Add(new VLayout
                {
                    Flex = { Direction = FlexDirection.Column },
                    Children =
                    {
                        new VDateInlinePicker
                        {
                            Name = nameof(Date),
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
