// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.App;
using Android.Content;

namespace Android.StandIn
{
    /// <summary>An intent the app sent to an outside app (one that names none of the app's activities): a browser, camera, file picker...</summary>
    public sealed class ExternalRequest
    {
        internal ExternalRequest(Intent intent, int requestCode, Activity caller)
        {
            Intent = intent;
            RequestCode = requestCode;
            Caller = caller;
        }

        public Intent Intent { get; }

        /// <summary>The request code of StartActivityForResult, or -1 for a plain StartActivity.</summary>
        public int RequestCode { get; }

        /// <summary>The activity that waits for the result (null for a plain StartActivity).</summary>
        public Activity Caller { get; }

        public bool ForResult => RequestCode >= 0 && Caller != null;

        /// <summary>True once a result was delivered.</summary>
        public bool Completed { get; internal set; }

        public override string ToString() => Intent + (ForResult ? " for result " + RequestCode : "");
    }
}
