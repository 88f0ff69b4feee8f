/*
 * Builds a black crop page with a draw surface that grows to fill the space and, below it, a row
 * of Cancel, Reset and Confirm buttons spread across the width. Each control is given a name so
 * the typed properties at the end can look it up again. No drawing or tap handling is set up here,
 * so any such code has to reach the controls through those properties.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages
{
    public class ImageCropVPage : VPage
    {
        public ImageCropVPage()
        {
            Add(NewRoot);
        }

        /// <summary>
        /// Being expression-bodied, this builds a new tree every time it is read. It is read only
        /// once, in the constructor.
        /// </summary>
        private VLayout NewRoot => new()
        {
            Flex =
            {
                Direction = FlexDirection.Column,
                AlignItems = FlexAlign.Center,
                Padding = 10.All(),
                Grow = 1,
                Justify = FlexAlign.Center,
                PreemptLayout = FlexPreempt.ChildrenRecurse
            },
            BgColor = "#000000",
            Children =
            {
                new VDrawView()
                {
                    // This name is the key DrawView uses to find the control. Using nameof keeps
                    // the name and the property in step if either is renamed.
                    Name = nameof(DrawView),
                    Flex = { Grow = 1 },
                    BgColor = "#000000"
                },
                new VLayout()
                {
                    Flex =
                    {
                        Justify = FlexAlign.SpaceBetween
                    },
                    Children =
                    {
                        new VButton()
                        {
                            Name = nameof(CancelBtn),
                            Text = T.Cancel,
                            BgColor = "#000000"
                        },
                        new VButton()
                        {
                            Name = nameof(ResetBtn),
                            Text = T.Reset,
                            BgColor = "#000000"
                        },
                        new VButton()
                        {
                            Name = nameof(ConfirmBtn),
                            Text = T.Confirm,
                            BgColor = "#000000"
                        }
                    }
                }
            }
        };

        /// <summary>
        /// Each accessor calls Find by name every time it is read. They depend on the constructor
        /// having already added the root that holds the named controls.
        /// </summary>
        public VDrawView DrawView => this.Find<VDrawView>(nameof(DrawView));
        public VButton CancelBtn => this.Find<VButton>(nameof(CancelBtn));
        public VButton ResetBtn => this.Find<VButton>(nameof(ResetBtn));
        public VButton ConfirmBtn => this.Find<VButton>(nameof(ConfirmBtn));
    }
}
