/*
 * Base layout for the form question widgets. CreateLayout builds a HeaderLayout containing a
 * QuestionLayout with title and help labels; subclasses call it first, then add their own controls
 * to the body or into HeaderLayout. FlowLayout and Vertical/Horizontal build identical headers and
 * differ only in the widget's own flex settings, corners aside. Any other display type builds
 * nothing here. The properties read children back by the names given at creation, so HasHeaderText
 * and the margin lambda rely on the header already being built.
 */
using System;
using System.Linq;
using Synotec.Common.Utils;
using static Synotec.Mobile.UI.FlexExtensions;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /*
     *   HeaderLayout
     *      QuestionLayout
     *          TitleText
     *          HelpText
     *   BodyLayout --> Optional
     */
    public class FormVWidget : UI.VLayout
    {
        public UI.VLayout BodyLayout => Find<UI.VLayout>();
        public UI.VLayout HeaderLayout => Find<UI.VLayout>();
        public UI.VLayout QuestionLayout => Find<UI.VLayout>();
        public UI.VLabel TitleText => Find<UI.VLabel>();
        public UI.VLabel HelpText => Find<UI.VLabel>();
        public const float MAX_FLOW_BUTTON_WIDTH = 300;

        /// <summary>
        /// True when either label has text. It sets QuestionLayout's minimum width and the widget's
        /// margin in Vertical/Horizontal.
        /// </summary>
        public bool HasHeaderText => TitleText.Text.HasValue() || HelpText.Text.HasValue();

        /// <summary>
        /// The sibling just before this widget, or null. For example, at index 3 it returns child
        /// 2. At index 0 the computed index is -1, and if this widget is not in the list it is -2.
        /// Both fail the &gt;= 0 test, and a null parent gives a null index that fails every
        /// comparison.
        /// </summary>
        public UI.VVisualElement PreviousControl
        {
            get
            {
                var index = Parent?.Children?.IndexOf(this) - 1;
                return index >= 0 && index < Parent?.Children?.Count ? Parent?.Children[index.Value] : null;
            }
        }

        public virtual void CreateLayout(WidgetDisplayType displayType)
        {
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // Flow layout replaces the whole Flex object. The widget fills its height as a
                // centered column with ControlBorder padding and no outer margin.
                Flex = new UI.FlexSettings()
                {
                    Height = 1,
                    Direction = UI.FlexDirection.Column,
                    AlignItems = UI.FlexAlign.Center,
                    Padding = UI.VirtualUI.S.ControlBorder.All()
                };

                CornerRadius = UI.VirtualUI.S.CornersAll;
                Add(new UI.VLayout(nameof(HeaderLayout))
                {
                    Flex =
                    {
                        Justify = UI.FlexAlign.SpaceBetween,
                        AlignItems = UI.FlexAlign.Start,
                        PreemptLayout = UI.FlexPreempt.SelfRecurse
                    },

                    Children =
                    {
                        new UI.VLayout(nameof(QuestionLayout))
                        {
                            // Width 1 lets the question column take the header's free space ahead
                            // of any controls a subclass adds after it.
                            Flex =
                            {
                                Direction = UI.FlexDirection.Column,
                                Width = 1,
                                MinWidthFn = () => HasHeaderText ? 40 : 0 ,
                                Justify = UI.FlexAlign.Center
                            },

                            Children =
                            {
                                new UI.VLabel(nameof(TitleText))
                                {
                                    // Shrink 0 keeps each label from being compressed when the
                                    // column runs short of space.
                                    Flex = { Shrink = 0 }
                                },
                                new UI.VLabel(nameof(HelpText))
                                {
                                    Flex = { Shrink = 0 }
                                }
                            }
                        },
                    },
                });
            }
            else if (displayType == WidgetDisplayType.Vertical || displayType == WidgetDisplayType.Horizontal)
            {
                Flex = new UI.FlexSettings()
                {
                    Direction = UI.FlexDirection.Column,
                    AlignItems = UI.FlexAlign.Center,
                    MarginFn = () => UI.FlexExtensions.LeftRight(10, HasHeaderText || PreviousControl is SectionVWidget ? 10 : 5, 0),
                    Padding = UI.VirtualUI.S.ControlBorder.All()
                };

                CornerRadius = UI.VirtualUI.S.CornersAll;
                // This header is built exactly as in the flow branch, so changes to one branch's
                // header must be repeated in the other.
                Add(new UI.VLayout(nameof(HeaderLayout))
                {
                    Flex =
                    {
                        Justify = UI.FlexAlign.SpaceBetween,
                        AlignItems = UI.FlexAlign.Start,
                        PreemptLayout = UI.FlexPreempt.SelfRecurse
                    },

                    Children =
                    {
                        new UI.VLayout(nameof(QuestionLayout))
                        {
                            Flex =
                            {
                                Direction = UI.FlexDirection.Column,
                                Width = 1,
                                MinWidthFn = () => HasHeaderText ? 40 : 0 ,
                                Justify = UI.FlexAlign.Center
                            },

                            Children =
                            {
                                new UI.VLabel(nameof(TitleText))
                                {
                                    Flex = { Shrink = 0 }
                                },
                                new UI.VLabel(nameof(HelpText))
                                {
                                    Flex = { Shrink = 0 }
                                }
                            }
                        },
                    },
                });
            }
        }
    }
}
