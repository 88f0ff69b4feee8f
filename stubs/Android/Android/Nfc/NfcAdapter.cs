// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.StandIn;

namespace Android.Nfc
{
    /// <summary>
    /// The phone's NFC adapter, switched on. No tag comes near the phone unless the host holds one to it
    /// (<see cref="HoldTag"/>); what the app writes on tags is kept in <see cref="TagWrites"/>.
    /// </summary>
    public sealed class NfcAdapter : Java.Lang.Object
    {
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";

        static readonly NfcAdapter adapter = new NfcAdapter();
        static readonly List<string> tagWrites = new List<string>();
        Activity dispatchActivity;
        PendingIntent dispatchIntent;
        IntentFilter[] dispatchFilters;

        NfcAdapter()
        {
        }

        public static NfcAdapter GetDefaultAdapter(Context context)
        {
            return adapter;
        }

        public bool IsEnabled => true;

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
            lock (adapter)
            {
                dispatchActivity = activity;
                dispatchIntent = intent;
                dispatchFilters = filters;
            }
        }

        public void DisableForegroundDispatch(Activity activity)
        {
            lock (adapter)
                if (dispatchActivity == activity)
                    dispatchActivity = null;
        }

        /// <summary>
        /// Host hook: a tag storing the message is held to the phone. The activity in front that enabled foreground
        /// dispatch of tags (a filter for ActionTagDiscovered, or none) is sent its pending intent with that action, the
        /// tag and its message; queued. False when nothing in front takes tags.
        /// </summary>
        public static bool HoldTag(NdefMessage message)
        {
            PendingIntent pending;
            lock (adapter)
            {
                if (adapter.dispatchActivity == null || adapter.dispatchActivity != Host.CurrentActivity
                    || (adapter.dispatchFilters != null && !adapter.dispatchFilters.Any(f => f.HasAction(ActionTagDiscovered))))
                    return false;
                pending = adapter.dispatchIntent;
            }
            var tag = new Tag { Message = message };
            pending.Context.StartActivity(new Intent(pending.Intent).SetAction(ActionTagDiscovered)
                .PutExtra(ExtraTag, tag).PutExtra(ExtraNdefMessages, new IParcelable[] { message }));
            return true;
        }

        /// <summary>Host hook: what the app did to tags held to the phone, oldest first ("written: TYPE \"TEXT\"", "locked").</summary>
        public static IReadOnlyList<string> TagWrites
        {
            get
            {
                lock (tagWrites)
                    return tagWrites.ToArray();
            }
        }

        internal static void TagWritten(string what)
        {
            lock (tagWrites)
                tagWrites.Add(what);
        }
    }
}
