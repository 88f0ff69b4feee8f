// Made from Resources/ (layouts, drawables, styles) and Properties/AndroidManifest.xml by Debian's aapt
// ("aapt package -m -J gen -M Properties/AndroidManifest.xml -S Resources -I framework-res.apk", layout files
// named in lower case for it), the way the Xamarin build makes it: the ints of its R class.

/// <summary>
/// The app's Android resource ids.
/// </summary>
public partial class Resource
{
    public static class Drawable
    {
        public const int background = 0x7f020000;
        public const int icon = 0x7f020001;
        public const int icon_circle = 0x7f020002;
    }
    public static class Id
    {
        public const int WindowRoot = 0x7f050000;
        public const int alertList = 0x7f050008;
        public const int alertMessage = 0x7f050005;
        public const int alertText = 0x7f050006;
        public const int alertTitle = 0x7f050007;
        public const int asd_text = 0x7f050004;
        public const int ctrlNavigate = 0x7f05000c;
        public const int imgInfo = 0x7f05000a;
        public const int lvAlertButtons = 0x7f050003;
        public const int tvAlertMessage = 0x7f050002;
        public const int tvAlertTitle = 0x7f050001;
        public const int tvDistanceVal = 0x7f05000b;
        public const int tvRouteLabel = 0x7f050009;
    }
    public static class Layout
    {
        public const int activity_shelled = 0x7f030000;
        public const int app_custom_alert = 0x7f030001;
        public const int asd_spinner_item = 0x7f030002;
        public const int asd_spinner_left = 0x7f030003;
        public const int asd_spinner_right = 0x7f030004;
        public const int custom_alert_input_box = 0x7f030005;
        public const int custom_list_alert_box = 0x7f030006;
        public const int FormDatePickerInline = 0x7f030007;
        public const int FormTimePickerInline = 0x7f030008;
        public const int routing_info_view = 0x7f030009;
    }
}
