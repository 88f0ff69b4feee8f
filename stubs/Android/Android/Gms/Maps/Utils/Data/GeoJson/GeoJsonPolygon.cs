// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>A GeoJSON Polygon: its outer ring, then any holes.</summary>
    public class GeoJsonPolygon : Java.Lang.Object, IGeometry
    {
        public GeoJsonPolygon(IList<IList<LatLng>> coordinates)
        {
            Coordinates = coordinates;
        }

        public IList<IList<LatLng>> Coordinates { get; }

        public string GeometryType => "Polygon";
    }
}
