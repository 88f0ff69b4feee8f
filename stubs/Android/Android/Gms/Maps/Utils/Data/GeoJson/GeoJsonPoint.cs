// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>A GeoJSON Point.</summary>
    public class GeoJsonPoint : Java.Lang.Object, IGeometry
    {
        public GeoJsonPoint(LatLng coordinates)
        {
            Coordinates = coordinates;
        }

        public LatLng Coordinates { get; }

        public string GeometryType => "Point";
    }
}
