/*
 * Table section widget. After the base header, it stretches its children to the widget's width and
 * adds a search box and a white table panel. The panel holds a scroll area with a Headers row
 * above an empty Rows column, followed by an add-row button and paging controls. The panel's
 * corners are worked out from the current state, so it joins whatever sits above it.
 */
using static Synotec.Mobile.UI.FlexExtensions;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /*
     *   ( Scroller )
     *      ( Headers )  
     *   ( RowAddBtn )
     *   ( Paging )
     */
    public class TableSectionVWidget : FormVWidget
    {
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);

            // This replaces the base's Center alignment with Stretch so the search box and the
            // panel span the full width. It also sets Direction for display types the base leaves
            // alone.
            Flex.Direction = UI.FlexDirection.Column;
            Flex.AlignItems = UI.FlexAlign.Stretch;

            Add(new UI.VTextBox("SearchBox")
            {
                Flex = { Margin = UI.VirtualUI.S.ControlBorder.Bottom(0, 0, 0) },
            });

            Add(new UI.VLayout()
            {
                Flex =
                {
                    Direction = UI.FlexDirection.Column,
                    Padding = UI.VirtualUI.S.ControlBorder.Bottom(0, 0, 0),
                },
                BgColor = "#FFFFFF",
                CornerRadiusFn = _ => HasHeaderText || SearchBox.Visible ? UI.VirtualUI.S.CornersBottom : UI.VirtualUI.S.CornersAll,

                Children =
                {
                    new UI.VScrollLayout()
                    {
                        Name = nameof(TableScroller),
                        Flex = { Margin = 10.Bottom(0, 0, 0) },
                        Children = { new UI.VLayout()
                            {
                                // Shrink 0 with MinWidth 1 keeps the table at least as wide as the
                                // scroller. A table wider than the scroller is not compressed to
                                // fit.
                                Flex =
                                {
                                    Direction = UI.FlexDirection.Column,
                                    Shrink = 0,
                                    MinWidth = 1
                                },

                                Children =
                                {
                                    new UI.VLayout<UI.VLabel>(nameof(Headers))
                                    {
                                        Flex = { AlignSelf = UI.FlexAlign.Start }
                                    },
                                    new UI.VLayout<UI.VLayout<UI.VLabel>>(nameof(Rows))
                                    {
                                        Flex =
                                        {
                                            Direction = UI.FlexDirection.Column,
                                            AlignSelf = UI.FlexAlign.Start
                                        },
                                    }
                                }
                            }
                        }
                    },
                    new UI.VButton(nameof(RowAddBtn))
                    {
                        Flex =
                        {
                            Margin = 10.AllButTop()
                        },
                        Text = UI.VirtualUI.T.AddNewRow,
                        BgColor = UI.VirtualUI.S.Color_DefaultBtnBg,
                        IconSize = 32
                    },
                    new UI.VPagingControls(nameof(PagingControls))
                    {
                        Flex = { Margin = 10.Bottom(0,0,0) }
                    }
                }
            });
        }

        /// <summary>
        /// The new modifier hides any inherited Headers member. The same applies to SearchBox
        /// below.
        /// </summary>
        public new UI.VLayout<UI.VLabel> Headers => Find<UI.VLayout<UI.VLabel>>();

        public UI.VScrollLayout TableScroller => Find<UI.VScrollLayout>();

        public new UI.VTextBox SearchBox => Find<UI.VTextBox>();

        public UI.VLayout<UI.VLayout<UI.VLabel>> Rows => Find<UI.VLayout<UI.VLayout<UI.VLabel>>>();

        public UI.VButton RowAddBtn => Find<UI.VButton>();

        public UI.VPagingControls PagingControls => Find<UI.VPagingControls>();
    }
}
