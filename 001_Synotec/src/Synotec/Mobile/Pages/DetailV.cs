/*
 * Builds a detail page whose only content is a scrollable column of VDetailLine rows, kept in a
 * container named "Lines", and defines that row type. Each row stacks a horizontal strip
 * (thumbnail, left title, right title, button) above a large image. Every part except the left
 * title starts excluded, so code using a row reaches each part through its name-based shortcut and
 * includes the ones it needs. Rows work out their own bottom margin from where they sit in their
 * parent each time the margin function runs, so adding or removing rows needs no margin
 * bookkeeping.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages
{

    /// <summary>
    /// The page is a shell: its constructor adds the tree from NewRoot, and rows are then added to
    /// the container that Lines returns.
    /// </summary>
    public class DetailVPage : VPage
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {
            Flex =
            {
                Grow = 1,
                Direction = FlexDirection.Column
            },

            Children =
            {
                new VScrollLayout
                {
                    // Grows within the outer column, which itself grows to fill the page, so the
                    // scroll area gets the page's remaining height.
                    Flex =
                    {
                        Grow = 1,
                        Direction = FlexDirection.Column
                    },

                    Children =
                    {
                        new VLayout<VDetailLine>
                        {
                            // The Lines shortcut looks this container up by this exact string, so
                            // the name and the shortcut must change together.
                            Name = "Lines",
                            Flex =
                            {
                                Margin = 10.All(),
                                Direction = FlexDirection.Column,
                            },
                            CornerRadius = VirtualUI.S.CornersAll,
                        }
                    }
                }

            }
        };

        // Element shortcuts
        public VLayout<VDetailLine> Lines => Find<VLayout<VDetailLine>>("Lines");

        /// <summary>
        /// NewRoot is a property that builds a new tree on every read; the constructor reads it
        /// once, so each page owns exactly one tree.
        /// </summary>
        public DetailVPage()
        {

            // Create inner layout from NewRoot
            Add(NewRoot);
        }
    }

    // =============================================================================

    public class VDetailLine : VLayout
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {
            Flex =
            {
                Direction = FlexDirection.Column,
                Width = 1,
            },

            Children =
            {
                new VLayout
                {
                    Flex =
                    {
                        Padding = 10.LeftRight(),
                        AlignItems = FlexAlign.Start,
                        Direction = FlexDirection.Row
                    },

                    Children =
                    {
                        new VImage
                        {
                            Name = "ThumbLeft",
                            Excluded = true,
                            Flex =
                            {
                                MinWidth = 32,
                                MinHeight = 32,
                                Margin = 5.AllButLeft()
                            }
                        },

                        new VLabel
                        {
                            Name = "TitleLeft",
                            Excluded = false,
                            TextAlign = Align.Left,
                            Flex =
                            {
                                Width = 0.5f,
                                Grow = 1,
                                Margin = 10.TopBottom(0)
                            }
                        },

                        new VLabel
                        {
                            Name = "TitleRight",
                            Excluded = true,
                            TextAlign = Align.Right,
                            Flex =
                            {
                                Width = 0.4f,
                                Margin = 10.AllButRight()
                            }
                        },

                        new VButton
                        {
                            Name = "RightBtn",
                            TextAlign = Align.Middle,
                            Excluded = true,
                            Flex =
                            {
                                MinWidth = 0.1f,
                                MaxWidth = 0.4f,
                                MinHeight = 40,
                                Margin = 10.AllButRight()
                            }
                        }
                    }
                },

                new VImage
                {
                    Name = "Image",
                    Excluded = true,
                    Flex =
                    {
                        MinWidth = 0.5f,
                        MaxHeight = VirtualUI.D.ScreenHeight,
                        Margin = 5.All(),
                        Justify = FlexAlign.Center
                    }

                }
            }
        };


        // Element shortcuts
        public VImage ThumbLeft => Find<VImage>("ThumbLeft");
        /// <summary>
        /// Like the other shortcuts, this runs a Find by name on every read and returns nothing
        /// cached.
        /// </summary>
        public VLabel TitleLeft => Find<VLabel>("TitleLeft");
        public VLabel TitleRight => Find<VLabel>("TitleRight");
        public VButton RightBtn => Find<VButton>("RightBtn");
        public VImage Image => Find<VImage>("Image");


        /// <summary>
        /// Each row sets its own margin rule before adding its content, so no code outside the row
        /// has to space the rows.
        /// </summary>
        public VDetailLine()
        {

            // The margin is a function rather than a fixed value, so it follows the row's current
            // position. The last child of the parent gets no bottom margin and every other row
            // gets 2. With three rows, the first two get 2 and the third gets 0; after a fourth is
            // appended, the next evaluation gives the third 2 and the fourth 0.
            Flex.MarginFn = () =>
            {
                // If Parent is null or not an IFlexContainer, the null-conditional yields null,
                // the comparison with this is false, and the row falls back to a bottom margin of
                // 2.
                return (Parent as IFlexContainer)
                      ?.Children
                      .LastOrDefault()
                  == this
                        ? 0.Bottom()
                        : 2.Bottom();
            };

            // Row content is added last, after the margin rule is already in place.
            Add(NewRoot);
        }
    }
}
