// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Utils.Data
{
    /// <summary>A feature's geometry.</summary>
    public interface IGeometry
    {
        /// <summary>The GeoJSON type name ("Point", "LineString", "Polygon", ...).</summary>
        string GeometryType { get; }
    }
}
