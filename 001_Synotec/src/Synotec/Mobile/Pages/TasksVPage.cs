/*
 * Builds the task list page as a centred column with a search box and a status picker side by side
 * at the top, a growing white list view, and an empty-list indicator below it. Controls are
 * reached through shortcuts that find them by the names given in the layout. Placeholder texts are
 * read from AppStrings.Current each time NewRoot builds the tree.
 */
using Synotec.Common;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages
{
    /// <summary>
    /// The constructor adds the tree from NewRoot, and callers reach the controls through the
    /// shortcuts.
    /// </summary>
    public class TasksVPage : VPage
    {
        // Layout structure
        private VLayout NewRoot => new VLayout
        {
            Flex =
            {
                Direction = FlexDirection.Column,
                AlignItems = FlexAlign.Center,
                Margin = VirtualUI.S.ScreenMargin,
                Grow = 1,
                PreemptLayout = FlexPreempt.ChildrenRecurse,
            },

            Children =
            {
                new VLayout
                {
                    // In this toolbar row, SpaceBetween pushes the two controls of width 0.4 to
                    // opposite ends and leaves the remaining width as a gap between them.
                    Flex =
                    {
                        Direction = FlexDirection.Row,
                        AlignItems = FlexAlign.Center,
                        Justify = FlexAlign.SpaceBetween,
                        Margin = 5.Bottom()
                    },

                    Children =
                    {
                        new VTextBox
                        {
                            // Name matched by the Search shortcut.
                            Name = "Search",
                            Placeholder = AppStrings.Current.Search,
                            BgColor = "#FFFFFF",

                            Flex = 
                            {
                                Width = 0.4f
                            }

                        },

                        new VPicker
                        {
                            Name = "ClaimedStatusSelector",
                            Placeholder = AppStrings.Current.SelectStatus,

                            Flex =
                            {
                                Width = 0.4f
                            }

                        },
                    }
                },

                new VListView
                {
                    Name = "TaskList",
                    BgColor = "#FFFFFF",
                     Flex =
                    {
                        Grow = 1
                    },
                },

                new VListViewEmptyIndicator
                {
                    Name = "EmptyList",
                    BgColor = "#FFFFFF",
                }
            }
        };

        // Element shortcuts
        public VTextBox Search => Find<VTextBox>("Search");
        /// <summary>
        /// Every shortcut runs a Find by its literal name on each read.
        /// </summary>
        public VPicker ClaimedStatusSelector => Find<VPicker>("ClaimedStatusSelector");
        /// <summary>
        /// TaskList has Grow 1 and takes the column's remaining height, while the indicator below
        /// it has no growth set.
        /// </summary>
        public VListView TaskList => Find<VListView>("TaskList");
        public VListViewEmptyIndicator EmptyList => Find<VListViewEmptyIndicator>("EmptyList");

        /// <summary>
        /// NewRoot is a property that builds a new tree on every read; the constructor reads it
        /// once.
        /// </summary>
        public TasksVPage()
        {
            // Create inner layout from NewRoot
            Add(NewRoot);
        }
    }
}
