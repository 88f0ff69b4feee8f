/*
 * Media gallery widget built on BinaryVWidget. After the base header, it adds an unnamed-by-nameof
 * "ActionLayout" holding a clear button into HeaderLayout. It then appends capture and choose
 * buttons, an italic info label, an image and a hyperlink-colored geo label to the body, in that
 * order. Button text colors and icons come from the app configuration, with a style fallback for
 * each. The properties find each control by the name given here.
 */
using System.Linq;
using Android.Graphics;
using ServiceStack;
using static Synotec.Mobile.UI.FlexExtensions;


namespace Synotec.Mobile.Pages.FormWidgets
{
    public class GalleryMediaVWidget : BinaryVWidget
    {
        public UI.VButton CaptureBtn => Find<UI.VButton>();
        public UI.VButton ChooseBtn => Find<UI.VButton>();
        /// <summary>
        /// The new modifier hides an inherited Image member when the widget is used through this
        /// type.
        /// </summary>
        public new UI.VImage Image => Find<UI.VImage>();
        public UI.VLabel InfoText => Find<UI.VLabel>();
        public UI.VLabel GeoText => Find<UI.VLabel>();

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // BinaryVWidget has no CreateLayout of its own, so this runs FormVWidget's version.
            // That version creates the HeaderLayout used on the next line.
            base.CreateLayout(displayType);

            HeaderLayout.Add(new UI.VLayout()
            {
                Name = "ActionLayout",
                Flex =
                {
                    Height = 1,
                    Shrink = 0,
                    Justify = UI.FlexAlign.End,
                    AlignItems = UI.FlexAlign.Center,
                },

                Children =
                {
                    new UI.VButton()
                    {
                        Name = nameof(ClearBtn),
                        Flex = { Margin = 10.All() },
                        BgColor = UI.VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? UI.Style.S.Color_WhiteText,
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Gallery"] : string.Empty,
                        Text = UI.VirtualUI.T.Clear,
                        CornerRadius = UI.VirtualUI.S.CornersAll,
                    },
                },
            });

            // Add takes all five controls at once, and their order here is the top-to-bottom order
            // in the body.
            Add
            (
                new UI.VButton()
                {
                    Name = nameof(CaptureBtn),
                    Flex = { Margin = 5.All() },
                    BgColor = UI.VirtualUI.S.Color_SecondaryBtnBg,
                    FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? UI.Style.S.Color_WhiteText,
                    Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Gallery"] : string.Empty
                },
                new UI.VButton()
                {
                    Name = nameof(ChooseBtn),
                    Flex = { Margin = 5.All() },
                    BgColor = UI.VirtualUI.S.Color_PrimaryBtnBg,
                    FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? UI.Style.S.Color_WhiteText,
                    Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Gallery"] : string.Empty
                },
                new UI.VLabel()
                {
                    Name = nameof(InfoText),
                    Flex = { Margin = 5.All() },
                    FontSize = UI.VirtualUI.S.FontSize_S,
                    FontStyle = UI.FontStyle.Italic,
                    FontColor = UI.VirtualUI.S.Color_TextMediumDark,
                    TextAlign = UI.Align.Middle
                },
                new UI.VImage()
                {
                    Name = nameof(Image),
                    Flex =
                    {
                        Margin = 5.All(),
                        MaxHeight = 800,
                        AlignSelf = UI.FlexAlign.Center,
                    },
                    TappedThrottleTimeoutMsOverride = 1000,
                    AutoFitToScreen = true
                },
                new UI.VLabel()
                {
                    Name = nameof(GeoText),
                    Flex = { Margin = 5.All() },
                    FontColor = UI.VirtualUI.S.Color_Hyperlink,
                    TextAlign = UI.Align.Middle
                }
            );
        }
    }
}
