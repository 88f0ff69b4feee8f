// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;
using System.Globalization;

namespace Android.Gms.Maps.Model
{
    /// <summary>A point in degrees; latitude is clamped to ±90, longitude wrapped into [-180, 180).</summary>
    public sealed class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = Math.Max(-90.0, Math.Min(90.0, latitude));
            Longitude = -180.0 <= longitude && longitude < 180.0 ? longitude : ((longitude - 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public override bool Equals(object obj) => obj is LatLng o && o.Latitude.Equals(Latitude) && o.Longitude.Equals(Longitude);

        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "lat/lng: ({0},{1})", Latitude, Longitude);
    }
}
