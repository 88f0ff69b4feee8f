// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Content;

namespace Android.Gms.Common
{
    /// <summary>Whether Google Play services can be used: the stand-in's services (maps, location) always can.</summary>
    public class GoogleApiAvailability : Java.Lang.Object
    {
        GoogleApiAvailability()
        {
        }

        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public virtual int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
    }
}
