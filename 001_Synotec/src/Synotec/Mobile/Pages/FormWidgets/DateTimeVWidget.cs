/*
 * Adds a date picker and a time picker after the base question header, arranged by display type.
 * Horizontal wraps pop-up pickers in a half-width layout inside HeaderLayout, aligned to the right
 * of the question text. FlowLayout stacks pop-up pickers in a full-width column named Container.
 * Every other display type stacks inline pickers in Container instead. Date and Time read the
 * pickers back by the names set here. Container is named only in the last two branches, because
 * the Horizontal layout is left unnamed.
 */
using Android.Content;
using AndroidX.Core.Location;
using static Synotec.Mobile.UI.FlexExtensions;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /*
     * Vertical 
     *   HeaderLayout
     *      QuestionLayout
     *          TitleText
     *          HelpText
     *       Input          {horizontal layout} --> Horizontal orientation
     *          Date        {VDatePickerBase}   >
     *          Time        {VTimePickerBase}   >
     *   Container          {vertical layout}  --> Vertical orientation
     *          Date        {VDatePickerBase}   >
     *          Time        {VTimePickerBase}   >
     */

    public class DateTimeVWidget : FormVWidget
    {
        public UI.VLayout Container => Find<UI.VLayout>();
        public UI.VDatePickerBase Date => Find<UI.VDatePickerBase>();
        public UI.VTimePickerBase Time => Find<UI.VTimePickerBase>();

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // The base call has to run first because the Horizontal branch adds to HeaderLayout,
            // which the base creates.
            base.CreateLayout(displayType);

            if (displayType == WidgetDisplayType.Horizontal)
            {
                // Wrap lets the time picker move onto a second line when half the width cannot
                // hold both pickers. End alignment on both axes keeps them at the right and bottom
                // of the header.
                HeaderLayout.Add(new UI.VLayout()
                {
                    Flex =
                    {
                        Width = 0.5f, // 50% of the total width, set in container parent
                        Margin = (-UI.VirtualUI.S.ControlBorder).Bottom(0, 0, 0),
                        Justify = UI.FlexAlign.End,
                        AlignItems = UI.FlexAlign.End,
                        AlignSelf = UI.FlexAlign.End,
                        Wrap = UI.FlexWrap.Wrap
                    },
                    Children =
                    {
                        new UI.VDatePicker()
                        {
                            Name = nameof(Date),
                            Flex = { Margin = UI.VirtualUI.S.ControlBorder.Bottom(0, 0, 0) }
                        },
                        new UI.VTimePicker()
                        {
                            Name = nameof(Time),
                            Flex = { Margin = UI.VirtualUI.S.ControlBorder.Bottom(UI.VirtualUI.S.ControlBorder, 0, 0) }
                        }
                    }
                });
            }
            else if (displayType == WidgetDisplayType.FlowLayout)
            {
                // FlowLayout uses the same pop-up picker types as Horizontal, but stacked in a
                // full-width column. The ControlMargin top margin separates the time picker from
                // the date picker.
                Add(new UI.VLayout()
                {
                    Name = nameof(Container),
                    Flex =
                    {
                        Direction = UI.FlexDirection.Column,
                        Width = 1
                    },
                    Children =
                    {
                        new UI.VDatePicker()
                        {
                            Name = nameof(Date)
                        },
                        new UI.VTimePicker()
                        {
                            Name = nameof(Time),
                            Flex = { Margin = UI.VirtualUI.S.ControlMargin.Top(0, 0, 0) }
                        }
                    }
                });
            }
            else
            {
                // This branch covers Vertical and any other display type, and it is the only one
                // using the inline picker variants. For a display type the base does not handle,
                // Container is still added even though no header exists.
                Add(new UI.VLayout()
                {
                    Name = nameof(Container),
                    Flex =
                    {
                        Direction = UI.FlexDirection.Column
                    },
                    Children =
                    {
                        new UI.VDateInlinePicker()
                        {
                            Name = nameof(Date),
                            Flex =
                            {
                                Width = 1,
                                Padding = 5.LeftRight(10)
                            }
                        },
                        new UI.VTimeInlinePicker()
                        {
                            Name = nameof(Time),
                            Flex =
                            {
                                Width = 1,
                                Padding = 5.LeftRight(10)
                            }
                        }
                    }
                });
            }
        }
    }
}
