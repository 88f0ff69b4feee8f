/*
 * Feeds alert options to an Android list: Count and GetItem read the option array, and GetView
 * builds or reuses one centred, padded text row per position, filled with the primary colour at
 * position 0 and the secondary colour otherwise.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using SyneLix.UI;
using Synotec.Mobile;

namespace SyneLix.Utils
{
    /// <summary>
    /// The options of a custom alert, one button-like row each; a row's position is the index of
    /// its option.
    /// </summary>
    public class AlertsButtonAdapter : BaseAdapter
    {
        private readonly Context _context;
        private readonly string[] _options;

        public AlertsButtonAdapter(Context context, string[] options)
        {
            _context = context;
            // A null array becomes empty, so Count is 0 and no row is requested.
            _options = options ?? new string[0];
        }

        public override int Count => _options.Length;

        public override Java.Lang.Object GetItem(int position) => new Java.Lang.String(_options[position]);

        public override long GetItemId(int position) => position;

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled row is reused only when it is this text view type; every property below
            // is set again so nothing from its earlier position shows.
            var button = convertView as FendavexTextView ?? new FendavexTextView(_context);
            button.Text = _options[position];
            button.Gravity = GravityFlags.Center;
            button.SetTextSize(Android.Util.ComplexUnitType.Sp, AppConfig.Styles.FontSize_M);
            button.SetTextColor(Color.White);
            button.SetPadding(10.Dps(), 12.Dps(), 10.Dps(), 12.Dps());
            // The first option is the main one.
            var bgColor = position == 0 ? AppConfig.Styles.Color_PrimaryBtnBg : AppConfig.Styles.Color_SecondaryBtnBg;
            button.Background = new RadiusDrawable((int)bgColor.ToColor(), AppConfig.Styles.CornersAll, Color.Transparent, 0);
            return button;
        }
    }
}
