// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Content;

namespace Android.App
{
    /// <summary>An intent to be sent later (Send starts its activity).</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Context context, Intent intent, PendingIntentFlags flags)
        {
            Context = context;
            Intent = new Intent(intent);
            Flags = flags;
        }

        public Context Context { get; }

        public Intent Intent { get; }

        public PendingIntentFlags Flags { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, flags);

        public void Send() => Context.StartActivity(Intent);
    }
}
