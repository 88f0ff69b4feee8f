// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Gms.Common.Apis;

namespace Android.Gms.Location
{
    /// <summary>Entry point of the location APIs.</summary>
    public static class LocationServices
    {
        static readonly FusedLocationProvider fused = new FusedLocationProvider();

        public static Api API { get; } = new Api();

        public static IFusedLocationProviderApi FusedLocationApi => fused;

        /// <summary>Host hook: a location fix, handed to every listener that asked for updates (on the main thread).</summary>
        public static void DeliverLocation(Android.Locations.Location location)
        {
            if (location != null)
                fused.Deliver(location);
        }
    }
}
