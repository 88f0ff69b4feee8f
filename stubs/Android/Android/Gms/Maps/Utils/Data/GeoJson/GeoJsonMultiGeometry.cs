// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections.Generic;

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>A MultiPoint, MultiLineString, MultiPolygon or GeometryCollection: its parts.</summary>
    sealed class GeoJsonMultiGeometry : Java.Lang.Object, IGeometry
    {
        public GeoJsonMultiGeometry(string type, IList<IGeometry> geometries)
        {
            GeometryType = type;
            Geometries = geometries;
        }

        public string GeometryType { get; }

        public IList<IGeometry> Geometries { get; }
    }
}
