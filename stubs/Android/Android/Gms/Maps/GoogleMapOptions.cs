// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps
{
    /// <summary>How a new map starts.</summary>
    public sealed class GoogleMapOptions : Java.Lang.Object
    {
        public GoogleMapOptions()
        {
        }

        internal int MapType { get; private set; } = GoogleMap.MapTypeNormal;

        internal bool ZoomControlsEnabled { get; private set; }

        internal bool CompassEnabled { get; private set; } = true;

        public GoogleMapOptions InvokeMapType(int mapType)
        {
            MapType = mapType;
            return this;
        }

        public GoogleMapOptions InvokeZoomControlsEnabled(bool enabled)
        {
            ZoomControlsEnabled = enabled;
            return this;
        }

        public GoogleMapOptions InvokeCompassEnabled(bool enabled)
        {
            CompassEnabled = enabled;
            return this;
        }
    }
}
