/*
 * Gallery question widget. After the base header, it narrows QuestionLayout to 60% of the header
 * and places capture and choose buttons beside it. It then appends a search box and a Controls
 * column, which holds an empty Rows column above paging controls. Several children are named with
 * string literals rather than nameof, and each literal must match the property that finds it at
 * the end of the class.
 */
using Android.Graphics;
using ServiceStack;
using static Synotec.Mobile.UI.FlexExtensions;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /*
     *   HeaderLayout
     *      QuestionLayout
     *          TitleText
     *          HelpText
     *      CaptureBtn
     *      ChooseBtn
     *   SearchBox
     *   ( Controls ) vertical layout
     *      ( Rows ) vertical layout
     *      ( PagingControls ) horizontal layout    
     */
    public class GalleryVWidget : FormVWidget
    {
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            // This is set after the base call because QuestionLayout exists only once the base has
            // built it. The 0.6 width leaves room for the button area, whose Shrink 0 stops it
            // from giving up space.
            QuestionLayout.Flex.Width = 0.6f;

            HeaderLayout.Add(new UI.VLayout()
            {
                Flex =
                {
                    Height = 1,
                    Shrink = 0,
                    Justify = UI.FlexAlign.End,
                    AlignItems = UI.FlexAlign.Center,
                },

                Children =
                {
                    new UI.VButton("CaptureBtn")
                    {
                        // Capture uses the secondary colors and Choose uses the primary colors.
                        // Both show the "Gallery" icon only when the mapping has more than one
                        // entry.
                        Flex = { Margin = 10.AllButLeft() },
                        Text = UI.VirtualUI.T.Capture,
                        BgColor = UI.VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? UI.Style.S.Color_WhiteText,
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Gallery"] : string.Empty
                    },
                    new UI.VButton("ChooseBtn")
                    {
                        Flex = { Margin = 10.AllButLeft() },
                        Text = UI.VirtualUI.T.Choose,
                        BgColor = UI.VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? UI.Style.S.Color_WhiteText,
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Gallery"] : string.Empty
                    },
                }
            });

            // The search box has square corners and only a bottom margin derived from
            // ControlBorder, so it sits directly on the Controls column below it.
            Add(new UI.VTextBox("SearchBox")
            {
                Flex = { Margin = UI.VirtualUI.S.ControlBorder.Bottom(0, 0, 0) },
                CornerRadius = UI.VirtualUI.S.CornersNone
            });
            // Controls takes only the bottom rounded corners, so together with the square search
            // box above it, it closes off the widget's rounded outline.
            Add(new UI.VLayout()
            {
                Name = nameof(Controls),
                Flex =
                {
                    Direction = UI.FlexDirection.Column
                },
                CornerRadius = UI.VirtualUI.S.CornersBottom,

                Children =
                {
                    new UI.VLayout("Rows")
                    {
                        // Rows is created empty. Its column direction stacks whatever rows are
                        // added to it later.
                        Flex =
                        {
                            Direction = UI.FlexDirection.Column
                        },
                    },
                    new UI.VPagingControls("PagingControls")
                    {
                        Flex =
                        {
                            Padding = 10.Bottom(0, 0, 0)
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The new modifier hides any inherited SearchBox member when the widget is used through
        /// this type.
        /// </summary>
        public new UI.VTextBox SearchBox => Find<UI.VTextBox>();
        public UI.VButton CaptureBtn => Find<UI.VButton>();
        public UI.VButton ChooseBtn => Find<UI.VButton>();
        public UI.VLayout Controls => Find<UI.VLayout>();
        public UI.VLayout Rows => Find<UI.VLayout>();
        public UI.VPagingControls PagingControls => Find<UI.VPagingControls>();
    }
}
