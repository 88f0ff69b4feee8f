/*
 * Builds a filter editor page with a top row holding add and apply buttons, a white column named
 * "FilterLines" for VFilterLine rows, and a clear button pinned to the end. Each VFilterLine is a
 * wrapping area made of two pickers, a multi-picker and a text box, followed by a remove button.
 * The row index passed to its constructor is copied onto every one of its controls, so any control
 * in a row carries the same number as the row itself. The page's shortcuts find controls by the
 * names set in the layout tree.
 */
using Synotec.Mobile.UI;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.Pages
{

    // =========================================================================

    public class FilterVPage : VPage
    {
        // Layout structure
        private VLayout NewRoot() => new VLayout
        {
            Flex = { Direction = FlexDirection.Column, },
            Children =
            {
                new VLayout
                {
                    // The top row is split into two halves: the first holds the add button at its
                    // start, and the second pushes the apply button to its end with Justify End.
                    Flex =
                    {
                        Margin = 10.All(),
                    },
                    Children =
                    {
                        new VLayout
                        {
                            // Half of the top row's width; the apply half takes the other half.
                            Flex = { Width = 0.5f },
                            Children = { new VButton
                                { Name = "AddBtn",
                                    Text = VirtualUI.T.FilterAdd,
                                    Size = Size.Small,
                                    BgColor = VirtualUI.S.Color_DefaultBtnBg},
                            }
                        },

                        new VLayout
                        {
                            Flex = { Width = 0.5f, Justify = FlexAlign.End },
                            Children = { new VButton
                                { Name = "ApplyBtn",
                                    Text = VirtualUI.T.FilterApply,
                                    Size = Size.Small,
                                    BgColor = VirtualUI.S.Color_GreenBtnBg},
                            }
                        },
                    }
                },

                new VLayout<VFilterLine>
                {
                    Name = "FilterLines",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        Margin = 10.LeftRight()
                    }
               },

                new VButton
                {
                    Name = "ClearBtn",
                    Text = VirtualUI.T.FilterClear,
                    Size = Size.Small,
                    BgColor = VirtualUI.S.Color_RedBtnBg,

                    Flex =
                    {
                        Margin = 10.All(),
                        AlignSelf = FlexAlign.End
                    }
                }
           }
       };

        // Element shortcuts
        public VButton AddBtn => Find<VButton>("AddBtn");
        /// <summary>
        /// Every shortcut runs a Find by the literal name given in NewRoot, so the two must stay in
        /// step.
        /// </summary>
        public VButton ApplyBtn => Find<VButton>("ApplyBtn");
        public VButton ClearBtn => Find<VButton>("ClearBtn");
        /// <summary>
        /// Rows live in the container this shortcut returns.
        /// </summary>
        public VLayout<VFilterLine> FilterLines => Find<VLayout<VFilterLine>>("FilterLines");

        /// <summary>
        /// NewRoot here is a method, so every call builds a fresh tree; the constructor calls it
        /// once.
        /// </summary>
        public FilterVPage()
        {
            // Create inner layout from NewRoot
            Add(NewRoot());
        }
    }

    // =========================================================================

    public class VFilterLine : VLayout
    {
        /// <summary>
        /// Set by the constructor. Assigning it later does not change the Index already copied onto
        /// the row's controls, because each control received its own int value when it was built.
        /// </summary>
        public int Index { get; set; }

        // Element shortcuts
        public VPicker HeaderPckr => Find<VPicker>("HeaderPckr");
        /// <summary>
        /// These shortcuts find controls by the names set in the constructor below.
        /// </summary>
        public VPicker TypePckr => Find<VPicker>("TypePckr");
        public VMultiPicker ValuePckr => Find<VMultiPicker>("ValuePckr");
        public VTextBox ValueBox => Find<VTextBox>("ValueBox");
        public VButton RemoveBtn => Find<VButton>("RemoveBtn");

        /// <summary>
        /// Builds the whole row directly in the constructor, because every control needs the index
        /// argument.
        /// </summary>
        public VFilterLine(int index)
        {
            Index = index;
            // Centres the remove button vertically against the control area, which can be several
            // lines tall once it wraps.
            Flex.AlignItems = FlexAlign.Center;

            // The control area grows to fill the row beside the remove button, and it wraps. Each
            // of its four controls needs at least 150 wide, so when less than 600 is available
            // they cannot share one line and flow onto the next.
            Add(new VLayout
            {
                Flex =
                {
                    Wrap = FlexWrap.Wrap,
                    Grow = 1,
                    AlignItems = FlexAlign.Center
                },
                Children = {
                    new VPicker
                    {
                        // This control and every other control in the row get the same index as
                        // the row.
                        Name = "HeaderPckr",
                        Index = index,
                        Placeholder = VirtualUI.T.ChooseHint,
                        Flex = { Grow = 1, MinWidth = 150 }
                    },

                    new VPicker
                    {
                        Name = "TypePckr",
                        Index = index,
                        Placeholder = VirtualUI.T.ChooseHint,
                        Flex = { Grow = 1 , MinWidth = 150}
                    },

                    new VMultiPicker
                    {
                        Name = "ValuePckr",
                        Index = index,
                        Placeholder = VirtualUI.T.ChooseHint,
                        Flex = { Grow = 1 , MinWidth = 150}
                    },

                    new VTextBox
                    {
                        Name = "ValueBox",
                        Index = index,
                        Flex =
                        {
                            Grow = 1,
                            MinWidth = 150
                        }
                    }
                }

            }, new VButton
            {
                Name = "RemoveBtn",
                Index = index,
                Size = Size.Small,
                Text = new string('✕', 1),
                FontColor = VirtualUI.S.Color_TextMediumDark
            });
        }
    }
}
