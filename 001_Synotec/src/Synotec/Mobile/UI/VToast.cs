using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using SyneLix.Activities;
using SyneLix.UI;
using SyneLix.Utils;


namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Styled toast message; the native toast is rebuilt on every show.
    /// </summary>
    public class VToast : VDialog
    {
        private ShelledActivityBase _shell;
        private Android.Widget.Toast _toast;

        public void AssignHost(ShelledActivityBase shell)
        {
            _shell = shell;
            IsAttached = true;
        }

        protected override bool ShowNative()
        {
            var linearLayout = new LinearLayout(_shell);

            RadiusDrawable radiusDrawable = new RadiusDrawable(BgColor.ToColor(), this.CornerRadius, BorderColor.ToColor(), BorderWidth);
            FendavexTextView textView = new FendavexTextView(_shell);
            // Message must not be null here, since Trim is called on it.
            textView.Text = Message.Trim();
            textView.SetTextColor(FontColor.ToColor());
            textView.Gravity = GravityFlags.Center;
            
            linearLayout.Background = radiusDrawable;
            linearLayout.AddView(textView);
            linearLayout.SetPadding(10.Dps(), 10.Dps(), 10.Dps(), 10.Dps());
            
            _toast = new Android.Widget.Toast(_shell);
            // The Duration property is not read; the toast always uses the long length.
            _toast.Duration = ToastLength.Long;
            _toast.View = linearLayout;
            _toast.Show();

            return true;
        }
        protected override void DismissNative()
        {
            _toast?.Cancel();
        }

        public override void OnDetachNative()
        {
            _toast = null;
            _shell = null;
            base.OnDetachNative();
        }

        public string FontColor { get; set; }
        public int Duration { get; set; }

        public override bool UpdateUI(bool updateAllProps = false)
        {
            if (!base.UpdateUI(updateAllProps))
            {
                return false;
            }

            // Due to the Android toast control not being able to be resized or repositioned after it is invoked,
            // this workaround of clearing it and re-showing when the UI updates needs to be used so it does update.
            // This prevents the USB Scanner Toast info from flowing to off the screen.
            this.RootLayout?.Context?.QueueOnUiThread(() =>
            {
                DismissNative();
                ShowNative();
            });

            return true;
        }
    }

}
