// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Locations
{
    /// <summary>The location service: the device has GPS, switched on (fixes come through the fused provider).</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        internal LocationManager()
        {
        }

        public LocationProvider GetProvider(string name)
        {
            return name == GpsProvider ? new LocationProvider(name) : null;
        }

        public bool IsProviderEnabled(string provider)
        {
            return provider == GpsProvider;
        }
    }
}
