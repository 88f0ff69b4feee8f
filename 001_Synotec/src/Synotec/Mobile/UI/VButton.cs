/*
 * Defines the cross-platform model of a button built on a label: bold white text on one centred
 * line, with an optional icon on any side. Most properties return their Fn delegate's result when
 * one is set and the stored field otherwise, with setters routed through AssignAndSet.
 * SelfSizeButton derives the preferred size from text, icon and the Size preset. Set applies many
 * optional values in one call, and PropertyNeedsLayout names the properties whose change needs a
 * new layout.
 */
using System;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;
using Size = Synotec.Common.ServiceModel.Screens.Size;
namespace Synotec.Mobile.UI
{
    public partial class VButton : VLabel
    {
        public VButton()
        {
            _FontColor = "#FFFFFF";
            _FontStyle = FontStyle.Bold;
            // The font size follows the Size preset each time it is read: Small uses FontSize_S,
            // Large uses FontSize_L, and every other value uses FontSize_M.
            FontSizeFn = v => Size == Size.Small ? VirtualUI.S.FontSize_S : Size == Size.Large ? VirtualUI.S.FontSize_L : Size == Size.NavBar ? VirtualUI.S.FontSize_M : VirtualUI.S.FontSize_M;
            _IconSize = 32;
            _CornerRadius = VirtualUI.S.CornersAll;
            SelfSize = SelfSizeButton;
            TextAlign = Align.Middle;
            MaxLines = 1;
        }

        public VButton(string name):this()
        {
            Name = name;
        }

        /// <summary>
        /// Fills w and h with the preferred size, writing each only when ShouldSetWidth or
        /// ShouldSetHeight allows it.
        /// </summary>
        protected void SelfSizeButton(ref float w, ref float h)
        {            
            // An icon without text gives a square of IconSize with no padding; the default
            // IconSize of 32 gives 32 by 32.
            if (Icon.HasValue() && !Text.HasValue())
            {
                w = h = IconSize;
                return;
            }
            if (Flex.Padding.Empty)
            {
                // An empty padding gets a preset by size: NavBar none, Small (6, 4), Large (12,
                // 6), anything else (10, 5). Once written it is no longer empty, so later passes
                // keep it.
                Flex.Padding = Size == Size.NavBar ? new FlexSpacing(0) : Size == Size.Small ? new FlexSpacing(6, 4) : Size == Size.Large ? new FlexSpacing(12, 6) : new FlexSpacing(10, 5);
            }
            // With the icon above or below the text, the width fits the text plus padding. The
            // height stacks the text lines, the vertical padding, the icon and an 8 unit gap.
            if (Icon.HasValue() && IconPosition.In(Position.Top, Position.Bottom))
            {
                if (ShouldSetWidth())
                {
                    w = GetTextWidth() + Flex.Padding.Horizontal();
                }
                if (ShouldSetHeight())
                {
                    // Text height is measured at the content width, so w must already hold its
                    // value. When MaxLines is positive, the height is capped at that many
                    // single-line heights; for example, two lines of 20 cap it at 40.
                    h = GetTextHeight(w - Flex.Padding.Horizontal());
                    if (MaxLines > 0)
                    {
                        h = System.Math.Min(h, GetTextHeight() * MaxLines);
                    }
                    h = h + (Flex.Padding.Vertical() + IconSize + 8);
                }
            }
            else
            {
                if (ShouldSetHeight())
                {
                    // Side-by-side layout uses a fixed content height of 34 for the default Size,
                    // 38 for Large and 28 for any other size, plus the vertical padding. A Large
                    // button with vertical padding 12 is therefore 50 tall.
                    h = (Size == default(Size) ? 34 : Size == Size.Large ? 38 : 28) + Flex.Padding.Vertical();
                }
                if (ShouldSetWidth())
                {
                    w = GetTextWidth() + Flex.Padding.Horizontal();
                    if (Icon.HasValue())
                    {
                        // A side icon adds its size plus a 10 unit gap, so a 32 icon widens the
                        // button by 42.
                        w = w + (IconSize + 10);                        
                    }
                }
            }                            
        }
        
        string _Icon;
        public string Icon { get => IconFn != null ? IconFn(this) : _Icon; set => this.AssignAndSet(ref _Icon, value); }
        public Func<VButton, string> IconFn { get; set; }

        public Position IconPosition { get; set; }

        string _IconTint;
        public string IconTint { get => IconTintFn != null ? IconTintFn(this) : _IconTint; set => this.AssignAndSet(ref _IconTint, value); }
        public Func<VButton, string> IconTintFn { get; set; }

        int _IconSize;
        public int IconSize { get => IconSizeFn != null ? IconSizeFn(this) : _IconSize; set => this.AssignAndSet(ref _IconSize, value); }
        public Func<VButton, int> IconSizeFn { get; set; }

        Size _Size;
        public Size Size { get => SizeFn != null ? SizeFn(this) : _Size; set => this.AssignAndSet(ref _Size, value); }
        public Func<VButton, Size> SizeFn { get; set; }
                                
        public VButton Set(
            string text = null,            
            string fontColor = null, FontStyle? fontStyle = null, int? fontSize = null, Size? size = null,
            string bgColor = null,
            bool? visible = null, Func<VVisualElement, bool> visibleFn = null, 
            Func<VControl, bool> enabledFn = null, bool? excluded = null, int? index = null,
            Action tapped = null, Func<VTextControl, string> textFn = null, 
            string icon = null, int? iconSize = null, Visibility? visibility = null,
            string borderColor = null, int? borderWidth = null
            )
        {
            // An argument left null keeps the current value. For Text, BgColor, FontColor,
            // FontStyle, FontSize and Size, the stored field is reused, not the getter, so a value
            // coming from an Fn delegate is not written into the field.
            Text = text ?? _Text;
            TextFn = textFn ?? TextFn;
            BgColor = bgColor ?? _BgColor;
            FontColor = fontColor ?? _FontColor;
            FontStyle = fontStyle ?? _FontStyle;
            FontSize = fontSize ?? _FontSize;
            Size = size ?? _Size;
            Visibility = Visibility = visible.HasValue ? visible.Value.ToVisibility() : _Visibility;
            // An explicit visibility is assigned last, so it overrides visible.
            Visibility = visibility ?? _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            EnabledFn = enabledFn ?? EnabledFn;
            Tapped = tapped ?? Tapped;
            Excluded = excluded ?? Excluded;
            Icon = icon ?? Icon;
            IconSize = iconSize ?? IconSize;
            BorderColor = borderColor ?? BorderColor;
            BorderWidth = borderWidth ?? BorderWidth;
            Index = index ?? Index;
            return this;
        }
        protected override bool PropertyNeedsLayout(string propName)
        {
            // Size, IconPosition, Icon and IconSize all change SelfSizeButton's result, so a
            // change to any of them requests layout.
            return base.PropertyNeedsLayout(propName) || propName.In(nameof(Size), nameof(IconPosition), nameof(Icon), nameof(IconSize));
        }
    }
}
