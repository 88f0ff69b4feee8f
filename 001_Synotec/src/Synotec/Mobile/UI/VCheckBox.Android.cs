/*
 * Connects a VCheckBox to a FendavexCheckBox on Android in both directions. User toggles arrive
 * through the native CheckedChange event and go to OnCheckedChange. Model changes to IsChecked are
 * written to the native box while _changingChecked is set, so that write is not reported back as a
 * user toggle. The handler is hooked in Attach and unhooked in OnDetachNative.
 */
using System.Runtime.CompilerServices;
using Android.Graphics;
using Android.Widget;
using Synotec.Common.Utils;
using SyneLix.UI;
using SyneLix.Utils;

namespace Synotec.Mobile.UI
{
    public partial class VCheckBox:VControl
    {
        public override Android.Views.View ToNative()
        {
            var native = new FendavexCheckBox(GetContext());
            Attach(native);
            return native;
        }

        /// <summary>
        /// Hooks the check change event. The element is expected to be a FendavexCheckBox, because
        /// any other type makes the cast yield null.
        /// </summary>
        public override void Attach(Android.Views.View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            (element as FendavexCheckBox).CheckedChange += this.HandleCheckChange;
        }

        private void HandleCheckChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // The flag is set while SetNativeProperty writes Checked, so the event raised by that
            // write is ignored and does not count as a user change.
            if (_changingChecked)
            { 
                return;
            }
            if (sender is FendavexCheckBox box)
            {
                OnCheckedChange(box.Checked);
            }
        }

        public override void OnDetachNative()
        {
            var native = NativeView as FendavexCheckBox;
            if (native != null)
            {
                native.CheckedChange -= this.HandleCheckChange;
            }
            base.OnDetachNative();
        }

        public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {            
            // Corner radius, border and background are claimed before the base class runs, so none
            // of them reaches the native check box.
            if (propertyName.In(nameof(CornerRadius), nameof(BorderWidth), nameof(BorderColor), nameof(BgColor)))
            {
                return true;
            }
            if (base.SetNativeProperty(propertyName))
            {
                return true;
            }
            var native = NativeView as FendavexCheckBox;
            if (native == null)
            {
                return false;
            }
            if (propertyName == nameof(IsChecked))
            {
                // The flag must wrap the assignment, because the Checked setter raises
                // CheckedChange during the call and HandleCheckChange reads the flag then.
                _changingChecked = true;
                native.Checked = IsChecked;
                _changingChecked = false;
                return true;
            }            
            return false;
        }

    }
}
