// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Common
{
    /// <summary>The outcome of a failed connection to Google Play services (connections don't fail here).</summary>
    public class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
    }
}
