// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections.Generic;

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>A GeoJSON feature: geometry (null when missing or invalid), properties as text, and styles.</summary>
    public class GeoJsonFeature : Java.Lang.Object
    {
        readonly Dictionary<string, string> properties;

        internal GeoJsonFeature(IGeometry geometry, Dictionary<string, string> properties)
        {
            Geometry = geometry;
            this.properties = properties ?? new Dictionary<string, string>();
        }

        public IGeometry Geometry { get; set; }

        public GeoJsonPolygonStyle PolygonStyle { get; set; } = new GeoJsonPolygonStyle();

        public GeoJsonLineStringStyle LineStringStyle { get; set; } = new GeoJsonLineStringStyle();

        public GeoJsonPointStyle PointStyle { get; set; } = new GeoJsonPointStyle();

        public bool HasProperty(string property) => property != null && properties.ContainsKey(property);

        /// <summary>The property as text (numbers and other values as their JSON text), or null.</summary>
        public string GetProperty(string property) => property != null && properties.TryGetValue(property, out var value) ? value : null;
    }
}
