// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>Where the map camera looks: target, zoom level, tilt and bearing (degrees).</summary>
    public sealed class CameraPosition : Java.Lang.Object
    {
        public CameraPosition(LatLng target, float zoom, float tilt, float bearing)
        {
            Target = target;
            Zoom = zoom;
            Tilt = tilt;
            Bearing = bearing;
        }

        public LatLng Target { get; set; }

        public float Zoom { get; set; }

        public float Tilt { get; set; }

        public float Bearing { get; set; }

        public override string ToString() => "CameraPosition{target=" + Target + ", zoom=" + Zoom + ", tilt=" + Tilt + ", bearing=" + Bearing + "}";
    }
}
