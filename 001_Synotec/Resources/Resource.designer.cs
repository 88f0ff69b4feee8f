// Made from Resources/ (layouts, drawables, styles) and Properties/AndroidManifest.xml by Debian's aapt
// ("aapt package -m -J gen -M Properties/AndroidManifest.xml -S Resources -I framework-res.apk", layout and drawable files
// named in lower case for it), the way the Xamarin build makes it: the ints of its R class.

/// <summary>
/// The app's Android resource ids.
/// </summary>
public partial class Resource
{
    public static class Drawable
    {
        public const int AnnoText = 0x7f020000;
        public const int ArrowLeft = 0x7f020001;
        public const int ArrowRight = 0x7f020002;
        public const int Back = 0x7f020003;
        public const int background = 0x7f020004;
        public const int Documents = 0x7f020005;
        public const int EyeSlashSolid = 0x7f020006;
        public const int EyeSolid = 0x7f020007;
        public const int Filter = 0x7f020008;
        public const int Flag = 0x7f020009;
        public const int Form = 0x7f02000a;
        public const int Forward = 0x7f02000b;
        public const int History = 0x7f02000c;
        public const int icon = 0x7f02000d;
        public const int icon_circle = 0x7f02000e;
        public const int Info = 0x7f02000f;
        public const int LeftRight = 0x7f020010;
        public const int List = 0x7f020011;
        public const int Loading = 0x7f020012;
        public const int LoginLogo = 0x7f020013;
        public const int NavTitleLogo = 0x7f020014;
        public const int NotFound = 0x7f020015;
        public const int PageFirst = 0x7f020016;
        public const int PageLast = 0x7f020017;
        public const int PageNext = 0x7f020018;
        public const int PagePrevious = 0x7f020019;
        public const int QuestionCircle = 0x7f02001a;
        public const int Settings = 0x7f02001b;
        public const int SpinnerThirdDuotone = 0x7f02001c;
        public const int Stop = 0x7f02001d;
        public const int Sync = 0x7f02001e;
        public const int SyncCross = 0x7f02001f;
        public const int SyncTick = 0x7f020020;
        public const int WifiSlashSolid = 0x7f020021;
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
