// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>A GeoJSON LineString.</summary>
    public class GeoJsonLineString : Java.Lang.Object, IGeometry
    {
        public GeoJsonLineString(IList<LatLng> coordinates)
        {
            Coordinates = coordinates;
        }

        public IList<LatLng> Coordinates { get; }

        public string GeometryType => "LineString";
    }
}
