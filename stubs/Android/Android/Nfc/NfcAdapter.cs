// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.App;
using Android.Content;

namespace Android.Nfc
{
    /// <summary>The NFC adapter. The phone here has no NFC hardware, so GetDefaultAdapter returns null, as on such a device.</summary>
    public sealed class NfcAdapter : Java.Lang.Object
    {
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";

        NfcAdapter()
        {
        }

        public static NfcAdapter GetDefaultAdapter(Context context)
        {
            return null;
        }

        public bool IsEnabled => true;

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
        }

        public void DisableForegroundDispatch(Activity activity)
        {
        }
    }
}
