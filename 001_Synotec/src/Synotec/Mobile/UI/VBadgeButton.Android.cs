/*
 * Builds the Android view for a badge button and keeps its badge in step with BadgeText. The
 * native view is a PressedAlphaButton, like VButton's. SetNativeFrame can briefly swap NativeView
 * for an enclosing badge container. SetNativeProperty pushes badge text only after the base class
 * has declined the property.
 */
using Android.Widget;
using Synotec.Common.Utils;
using SyneLix.UI;
using System.Runtime.CompilerServices;

namespace Synotec.Mobile.UI
{
    public partial class VBadgeButton
    {
        public override Android.Views.View ToNative()
        {
            var native = new PressedAlphaButton(GetContext());
            Attach(native);
            return native;
        }

        public override void SetNativeFrame()
        {            
            var button = NativeView as PressedAlphaButton;
            if (button == null)
            {
                return;
            }
            // When a badge is shown and the button sits in a FrameLayout whose Id is the badge
            // container id, the frame is applied to that wrapper. NativeView is then restored to
            // the button so later setters still find a PressedAlphaButton.
            if (BadgeText.HasValue() && NativeView?.Parent is FrameLayout frame && frame.Id == FendavexBadgeView.CONTAINERID)
            {
                NativeView = frame;
            }
            base.SetNativeFrame();
            NativeView = button;
        }

        public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
            {
                return true;
            }
            var native = NativeView as PressedAlphaButton;
            if (native != null)
            {
                switch (propertyName)
                {
                    case nameof(BadgeText):
                        // SetBadge is called only for non-empty text. The method returns true
                        // whenever the base declined, even for names this switch ignores.
                        if (BadgeText.HasValue())
                        {
                            native.SetBadge(this);
                        }
                        break;
                    
                }
            }                        
            return true;
        }
    }
}
