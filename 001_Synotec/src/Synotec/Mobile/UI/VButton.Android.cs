/*
 * Creates the Android button for a VButton and maps its icon properties onto the native compound
 * drawables. The base class handles each property first. Only the names it declines reach the
 * switch: Size is accepted with no native work, and Icon rebuilds the drawable from Icon,
 * IconTint, IconSize and IconPosition.
 */
using System;
using System.Linq;
using Android.Graphics;
using Android.Widget;
using Synotec.Common.Utils;
using SyneLix.Utils;
using SyneLix.UI;
using Android.Graphics.Drawables;
using Drawable = Android.Graphics.Drawables.Drawable;
using System.Runtime.CompilerServices;
using Size = Synotec.Common.ServiceModel.Screens.Size;

namespace Synotec.Mobile.UI
{
    public partial class VButton
    {
        public override Android.Views.View ToNative()
        {
            var native = new PressedAlphaButton(GetContext());                
            Attach(native);
            return native;
        }

        public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
            {
                return true;
            }
            var native = NativeView as Button;
            if (native == null)
            {
                return false;
            }
            switch (propertyName)
            {
                // Size is claimed as handled here; its effect comes through the layout pass, which
                // PropertyNeedsLayout requests for it.
                case nameof(Size):
                    return true;
                case nameof(Icon):
                    Drawable icon = null;
                    if (Icon.HasValue())
                    {
                        icon = DroidImageLoader.GetIconImage(Icon, tint: IconTint.HasValue() ? IconTint.ToColor() : (Color?)null);
                        icon.SetBounds(0, 0, IconSize.Dps(), IconSize.Dps());
                    }
                    // The slots follow SetCompoundDrawables order: left, top, right, bottom. At
                    // most one holds the icon. With an empty Icon all four are null, which removes
                    // an earlier icon.
                    Drawable[] iconPlace = { IconPosition == Position.Left ? icon : null, IconPosition == Position.Top ? icon : null, IconPosition == Position.Right ? icon : null, IconPosition == Position.Bottom ? icon : null };
                    // Comparing with the current drawables skips the native call when nothing
                    // changed.
                    if (!native.GetCompoundDrawables().SequenceEqual(iconPlace))
                    {
                        native.SetCompoundDrawables(iconPlace[0], iconPlace[1], iconPlace[2], iconPlace[3]);
                    }                        
                    int paddingWidth = 0, paddingHeight = 0;
                    // An icon-only button gets zero padding. With text or with no icon, padding
                    // comes from Flex.Padding, and the vertical part is zero whenever an icon is
                    // present.
                    if (icon == null || Text.HasValue())
                    {
                        paddingWidth = (int)Flex.Padding.Horizontal().Dps();
                        paddingHeight = (icon == null ? (int)Flex.Padding.Vertical() : 0).Dps();
                    }
                    if (native.PaddingTop != paddingHeight || native.PaddingLeft != paddingWidth)
                    {
                        if (icon != null)
                        {
                            // The gap between icon and text is 2 dp for Small buttons and 5 dp for
                            // every other size.
                            native.CompoundDrawablePadding = (this.Size == Size.Small ? 2 : 5).Dps();
                        }
                    }
                    icon?.Dispose();
                    return true;
            }
            return false;
        }
    }
}
