// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>
    /// The features of a GeoJSON object (a FeatureCollection, a Feature or a bare geometry), parsed as the utility
    /// library does: invalid geometries become null, other text yields no features. Adding the layer marks it as on
    /// the map; its shapes are not drawn on the stand-in's map.
    /// </summary>
    public class GeoJsonLayer : Java.Lang.Object
    {
        readonly List<GeoJsonFeature> features = new List<GeoJsonFeature>();

        /// <summary>
        /// The map is not kept here, whereas the library's layer holds it so that adding the layer
        /// draws the features on that map.
        /// </summary>
        public GeoJsonLayer(GoogleMap map, Org.Json.JSONObject geoJsonFile)
        {
            Parse(geoJsonFile.Element);
        }

        public bool IsLayerOnMap { get; private set; }

        public Java.Lang.IIterable Features => new FeatureIterable(features.ToArray());

        public void AddLayerToMap()
        {
            IsLayerOnMap = true;
        }

        void Parse(JsonElement root)
        {
            var type = TypeOf(root);
            if (type == "FeatureCollection")
            {
                if (root.TryGetProperty("features", out var list) && list.ValueKind == JsonValueKind.Array)
                    foreach (var f in list.EnumerateArray())
                        if (TypeOf(f) == "Feature")
                            features.Add(ParseFeature(f));
            }
            else if (type == "Feature")
                features.Add(ParseFeature(root));
            else if (type != null)
            {
                var geometry = ParseGeometry(root);
                if (geometry != null)
                    features.Add(new GeoJsonFeature(geometry, null));
            }
        }

        static string TypeOf(JsonElement e)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        }

        /// <summary>
        /// The feature's id and bbox are not read here, unlike the library's parser, which keeps
        /// both on the feature.
        /// </summary>
        static GeoJsonFeature ParseFeature(JsonElement f)
        {
            IGeometry geometry = null;
            if (f.TryGetProperty("geometry", out var g) && g.ValueKind == JsonValueKind.Object)
                geometry = ParseGeometry(g);
            var properties = new Dictionary<string, string>();
            if (f.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object)
                foreach (var prop in p.EnumerateObject())
                    properties[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Null => null,
                        _ => prop.Value.GetRawText(),
                    };
            return new GeoJsonFeature(geometry, properties);
        }

        static IGeometry ParseGeometry(JsonElement g)
        {
            var type = TypeOf(g);
            if (type == "GeometryCollection")
            {
                if (!g.TryGetProperty("geometries", out var list) || list.ValueKind != JsonValueKind.Array)
                    return null;
                var parts = new List<IGeometry>();
                foreach (var part in list.EnumerateArray())
                {
                    var geometry = ParseGeometry(part);
                    if (geometry != null)
                        parts.Add(geometry);
                }
                // The library returns a GeoJsonGeometryCollection for this type, whereas this stub
                // gives a GeoJsonMultiGeometry typed GeometryCollection.
                return new GeoJsonMultiGeometry(type, parts);
            }
            if (!g.TryGetProperty("coordinates", out var c) || c.ValueKind != JsonValueKind.Array)
                return null;
            switch (type)
            {
                case "Point":
                    var point = Point(c);
                    return point == null ? null : new GeoJsonPoint(point);
                case "LineString":
                    var line = Line(c);
                    return line == null ? null : new GeoJsonLineString(line);
                case "Polygon":
                    var rings = Rings(c);
                    return rings == null ? null : new GeoJsonPolygon(rings);
                case "MultiPoint":
                case "MultiLineString":
                case "MultiPolygon":
                    var parts = new List<IGeometry>();
                    foreach (var part in c.EnumerateArray())
                    {
                        IGeometry geometry = null;
                        if (type == "MultiPoint")
                        {
                            var p = Point(part);
                            geometry = p == null ? null : new GeoJsonPoint(p);
                        }
                        else if (type == "MultiLineString")
                        {
                            var l = Line(part);
                            geometry = l == null ? null : new GeoJsonLineString(l);
                        }
                        else
                        {
                            var r = Rings(part);
                            geometry = r == null ? null : new GeoJsonPolygon(r);
                        }
                        if (geometry == null)
                            return null;
                        parts.Add(geometry);
                    }
                    // The library builds a GeoJsonMultiPoint, GeoJsonMultiLineString or
                    // GeoJsonMultiPolygon, whereas this stub gives a plain GeoJsonMultiGeometry
                    // carrying the type name.
                    return new GeoJsonMultiGeometry(type, parts);
                default:
                    return null;
            }
        }

        /// <summary>[longitude, latitude(, altitude)] to a LatLng.</summary>
        static LatLng Point(JsonElement c)
        {
            if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() < 2)
                return null;
            var lng = c[0];
            var lat = c[1];
            // Numeric strings make the point null here, while the library's org.json reading turns
            // a string such as "1.5" into a number.
            if (lng.ValueKind != JsonValueKind.Number || lat.ValueKind != JsonValueKind.Number)
                return null;
            return new LatLng(lat.GetDouble(), lng.GetDouble());
        }

        static IList<LatLng> Line(JsonElement c)
        {
            if (c.ValueKind != JsonValueKind.Array)
                return null;
            var points = new List<LatLng>();
            foreach (var p in c.EnumerateArray())
            {
                var point = Point(p);
                if (point == null)
                    return null;
                points.Add(point);
            }
            return points;
        }

        static IList<IList<LatLng>> Rings(JsonElement c)
        {
            if (c.ValueKind != JsonValueKind.Array)
                return null;
            var rings = new List<IList<LatLng>>();
            foreach (var r in c.EnumerateArray())
            {
                var ring = Line(r);
                if (ring == null)
                    return null;
                rings.Add(ring);
            }
            return rings;
        }

        /// <summary>The features as a Java iterable.</summary>
        sealed class FeatureIterable : Java.Lang.Object, Java.Lang.IIterable
        {
            readonly GeoJsonFeature[] items;

            public FeatureIterable(GeoJsonFeature[] items)
            {
                this.items = items;
            }

            public IEnumerator GetEnumerator() => items.GetEnumerator();
        }
    }
}
