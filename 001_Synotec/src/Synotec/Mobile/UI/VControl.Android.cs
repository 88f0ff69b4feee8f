/*
 * Supplies the Android behaviour shared by controls. After a native view is attached, it refreshes
 * the UI and honours a focus request made before the view existed. It applies Flex padding in dp,
 * and maps Enabled and BgColor onto the native view when the base class has not handled them.
 */
using System.Runtime.CompilerServices;
using Android.Views;
using SyneLix.Utils;

namespace Synotec.Mobile.UI
{
    public abstract partial class VControl
    {
        bool _focusOnAttach;

        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            UpdateUI();
            // Focus called before attachment only sets this flag, so the request is carried out
            // here once a native view exists.
            if (_focusOnAttach)
            {
                Focus();
            }
        }

        public override void SetNativePadding()
        {
            var native = NativeView;
            // Each side of Flex.Padding is converted to dp and truncated to whole pixels.
            native?.SetPadding((int)Flex.Padding.Left.Dps(), (int)Flex.Padding.Top.Dps(), (int)Flex.Padding.Right.Dps(), (int)Flex.Padding.Bottom.Dps());
        }
        
        public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
            {
                return true;
            }
            switch (propertyName)
            {
                case nameof(Enabled):
                    NativeView.Enabled = Enabled;
                    return true;
                case nameof(BgColor):
                    NativeView.SetBackgroundColor(BgColor.ToColor());
                    return true;
            }
            return false;
        }
    }
}
