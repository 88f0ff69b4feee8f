/*
 * Declares a button that carries a badge with its own text, background colour, font colour and
 * font style. Each badge property returns its Fn delegate's result when one is set, otherwise its
 * stored field, and writes go through AssignAndSet. Sizing reuses the plain button's self-size
 * logic after applying the badge button's default padding, and a BadgeText change requests a new
 * layout.
 */
using System;
namespace Synotec.Mobile.UI
{
    public partial class VBadgeButton : VButton
    {
        public VBadgeButton()
        {
            SelfSize = SelfSizeBadgeButton;
        }

        protected void SelfSizeBadgeButton(ref float w, ref float h)
        {
            // Only an empty padding is replaced, so padding set by the caller survives. This
            // default must be written before SelfSizeButton runs, because that method also fills
            // an empty padding with the plain button presets.
            if (Flex.Padding.Empty)
            {
                Flex.Padding = new FlexSpacing(4, 0, 5, 0);
            }
            SelfSizeButton (ref w, ref h);
        }
        
        string _BadgeBgColor;
        public string BadgeBgColor { get => BadgeBgColorFn != null ? BadgeBgColorFn(this) : _BadgeBgColor; set => this.AssignAndSet(ref _BadgeBgColor, value); }
        public Func<VBadgeButton, string> BadgeBgColorFn { get; set; }
        
        string _BadgeText;
        public string BadgeText { get => BadgeTextFn != null ? BadgeTextFn(this) : _BadgeText; set => this.AssignAndSet(ref _BadgeText, value); }
        public Func<VBadgeButton, string> BadgeTextFn { get; set; }

        string _BadgeFontColor;
        public string BadgeFontColor { get => BadgeFontColorFn != null ? BadgeFontColorFn(this) : _BadgeFontColor; set => this.AssignAndSet(ref _BadgeFontColor, value); }
        public Func<VBadgeButton, string> BadgeFontColorFn { get; set; }

        FontStyle _BadgeFontStyle;
        public FontStyle BadgeFontStyle { get => BadgeFontStyleFn != null ? BadgeFontStyleFn(this) : _BadgeFontStyle; set => this.AssignAndSet(ref _BadgeFontStyle, value); }
        public Func<VBadgeButton, FontStyle> BadgeFontStyleFn { get; set; }

        protected override bool PropertyNeedsLayout(string propName)
        {
            return base.PropertyNeedsLayout(propName) || propName == nameof(BadgeText);
        }
        
    }
}
