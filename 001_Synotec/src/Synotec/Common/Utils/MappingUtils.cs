/*
 * Helpers for map screens: they build tile and static-image URLs, convert miles or kilometers to
 * degrees of latitude and longitude, fit a bounding region around points, format distances for
 * display and call a geocoding service. CalculateRegion uses the kilometer conversions to widen a
 * region to a minimum span. GetTileUrl asks GetServerValue for a server letter to place in a tile
 * template. EvaluateOverlayGeo runs a caller's formula and, when the result is a URL, fetches that
 * URL's content. The DataContract classes at the end map JSON field names from geocoding and
 * routing responses onto properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using LegacyServiceStack.NotForNewDevelopment.HttpUtils;
using ServiceStack;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// Result of CalculateRegion: two corners, a center, and the latitude and longitude spans, all
    /// in degrees.
    /// </summary>
    public class MapRegion
    {
        public GeoPoint TopLeft { get; set; }
        public GeoPoint Center { get; set; }
        public GeoPoint BottomRight { get; set; }
        public double LatitudeDelta { get; set; }
        public double LongitudeDelta { get; set; }
    }

    public static class MappingUtils
    {
        public const string MAP_BASE_URL = "https://tile.thunderforest.com";
        public const string MAPPING_URL = "https://{0}.tile.thunderforest.com/fendavex-h2w/{1}/{2}/{3}.png?apikey=YOUR_THUNDERFOREST_API_KEY";

        /// <summary>
        /// Coordinates are written with the invariant culture, so the decimal separator is always a
        /// period whatever the device locale.
        /// </summary>
        public static string GetMapImageUrl(double lat, double lon, int zoomLevel = 15)
        {
            var latVal = lat.ToString(NumberFormatInfo.InvariantInfo);
            var lonVal = lon.ToString(NumberFormatInfo.InvariantInfo);

            // A zero in either coordinate is treated as no location and yields null, so points on
            // the equator or the prime meridian get no image.
            if (lat != 0 && lon != 0)
            {
                //Create map image url
                var imgUrl = String.Format(MAP_BASE_URL + STATIC_MAP_PATH, lonVal, latVal, zoomLevel);
                return imgUrl;
            }
            else
            {
                return null;
            }
        }

        const string STATIC_MAP_PATH = "/static/fendavex-h2w/{0},{1},{2}/400x300@2x.jpg80?apikey=YOUR_THUNDERFOREST_API_KEY";

        const string LOCATIONIQ_GEOCODE_URL = "http://locationiq.org/v1/search.php?key=YOUR_LOCATIONIQ_API_KEY&format=json&addressdetails=1&q={0}";
        const string LOCATIONIQ_REVERSE_URL = "http://locationiq.org/v1/reverse.php?key=YOUR_LOCATIONIQ_API_KEY&format=json&addressdetails=1&zoom=18&lat={0}&lon={1}";

        public static string OSMTilesProvider => "Thunderforest";
        public static string OSMTilesAttribution => "Render by Thunderforest, © OpenStreetMap contributors";
        public static string OSMDirectionsAttribution => "Route by Scout, © OpenStreetMap contributors";

        /// <summary>
        /// The template's placeholders are filled as {0} server letter, {1} zoom, {2} x, {3} y,
        /// which is the shape of MAPPING_URL.
        /// </summary>
        public static string GetTileUrl(string url, double x, double y, int zoom = 16)
        {
            return String.Format(url, GetServerValue(x, y), zoom, x, y);
        }

        /// <summary>
        /// Server letters chosen by GetServerValue.
        /// </summary>
        private static readonly string[] TILE_SERVERS = { "a", "b", "c" };

        public static string GetServerValue(double x, double y, int max = 3)
        {
            // The cast truncates x + 2y before the remainder; for x = 5, y = 3 this gives 11 % 3 =
            // 2, so tile requests are spread over "a", "b" and "c" by position.
            var seed = (int)(x + 2 * y) % max;
            return TILE_SERVERS[seed];
        }

        /// <summary>
        /// Mean Earth radius, shared by both kilometer conversions.
        /// </summary>
        static double EARTH_RADIUS_KILOMETERS = 6371;

        public static double MilesToLatitudeDegrees(double miles)
        {
            var earthRadius = 3960d;
            var degreesToRadians = 57.29577951308232;

            // The distance divided by the radius is the arc angle in radians, and 57.2958 (180/π)
            // turns it into degrees; 69 miles gives about 0.998°.
            var radiusAngle = miles / earthRadius * degreesToRadians;
            return radiusAngle;
        }

        public static double MilesToLongitudeDegrees(double miles, double atLatitude)
        {
            var earthRadius = 3960d;
            var degreesToRadians = 0.017453292519943295;
            var radiusToDegrees = 57.29577951308232;
            // A circle of latitude has radius R·cos(latitude), so the same distance covers more
            // degrees of longitude toward the poles.
            var radius = earthRadius * Math.Cos(atLatitude * degreesToRadians);
            var radiusAngle = (miles / radius) * radiusToDegrees;

            return radiusAngle;
        }

        public static double KilometersToLatitudeDegrees(double kilometers)
        {
            var earthCircumference = 2 * Math.PI * EARTH_RADIUS_KILOMETERS;
            // About 40,030 km / 360, roughly 111.19 km per degree, so 2 km is about 0.018°.
            double latKmInDegrees = earthCircumference / 360;
            double latDegrees = kilometers / latKmInDegrees;
            return latDegrees;
        }

        public static double KilometersToLongitudeDegrees(double kilometers, double atLatitude)
        {
            double lat = Math.Abs(atLatitude * Math.PI / 180);
            // At 60° the cosine is 0.5, halving the km per degree to about 55.6, so 2 km is about
            // 0.036°; near ±90° the divisor nears zero and the result grows without bound.
            double earthCircumferenceForLong = 2 * Math.PI * EARTH_RADIUS_KILOMETERS * Math.Cos(lat);
            double lonKmInDegrees = earthCircumferenceForLong / 360;
            double lonDegrees = kilometers / lonKmInDegrees;
            return lonDegrees;
        }

        public static MapRegion CalculateRegion(ILatLng point, double minRegionKms = 2.0)
        {
            return CalculateRegion(new List<ILatLng> { point }, minRegionKms);
        }

        public static MapRegion CalculateRegion(System.Collections.IEnumerable points, double minRegionKms = 2.0)
        { 
            // Each bound starts outside the valid range so the first point replaces it; after the
            // loop minLat and minLong hold the largest values seen and maxLat and maxLong the
            // smallest. With no points the deltas stay negative, the center is (0, 0) and both
            // widening branches run.
            double minLat = -91, maxLat = 91, minLong = -181, maxLong = 181;

            // Each element is cast to ILatLng, so an element of any other type throws
            // InvalidCastException.
            foreach (ILatLng point in points)
            {
                if (point.Latitude > minLat)
                    minLat = point.Latitude;
                if (point.Latitude < maxLat)
                    maxLat = point.Latitude;
                if (point.Longitude > minLong)
                    minLong = point.Longitude;
                if (point.Longitude < maxLong)
                    maxLong = point.Longitude;
            }

            var Region = new MapRegion();

            // For latitudes 10 and 12 and longitudes 20 and 23, TopLeft is (12, 20), BottomRight
            // is (10, 23), the deltas are 2 and 3 and Center is (11, 21.5).
            Region.TopLeft = new GeoPoint(minLat, maxLong);
            Region.BottomRight = new GeoPoint(maxLat, minLong);

            Region.LatitudeDelta = minLat - maxLat;
            Region.LongitudeDelta = minLong - maxLong;

            Region.Center = new GeoPoint() {
                Latitude = maxLat + Region.LatitudeDelta / 2,
                Longitude = maxLong + Region.LongitudeDelta / 2
            };

            // The minimum span in degrees; longitude is measured at the center latitude, where the
            // degree width applies.
            var latKms = KilometersToLatitudeDegrees(minRegionKms);
            var lonKms = KilometersToLongitudeDegrees(minRegionKms, Region.Center.Latitude);

            // Growing both edges by half the shortfall keeps the center where it was; one point
            // has zero spans, so it becomes a region minRegionKms across centered on that point.
            if(latKms > Region.LatitudeDelta) {
                // expand it
                var growBy = latKms - Region.LatitudeDelta;
                Region.LatitudeDelta = latKms;
                Region.TopLeft.Latitude += growBy/2;
                Region.BottomRight.Latitude -= growBy/2;
            }

            if(lonKms > Region.LongitudeDelta) {
                // expand it
                var growBy = lonKms - Region.LongitudeDelta;
                Region.LongitudeDelta = lonKms;
                Region.TopLeft.Longitude -= growBy/2;
                Region.BottomRight.Longitude += growBy/2;
            }

            return Region;
        }

        /// <summary>
        /// distance is in meters, since the imperial branch converts it with MetersToMiles.
        /// </summary>
        public static string DistanceForDisplay(int distance, MeasurementType MeasurementType)
        {
            if (distance == 0)
                return AppStrings.Current.NotAvailable;

            float val = distance;
            if (MeasurementType == MeasurementType.Imperial)
            {
                val = val.MetersToMiles();
                return String.Format("{0:0.00} mi", val);
            }

            // Only values above 1000 switch to kilometers: 1500 shows as "1.50 km", while 1000
            // stays "1000 m". String.Format here uses the current culture.
            if (val > 1000)
            {
                val = val / 1000;
                return String.Format("{0:0.00} km", val);
            }
            return String.Format("{0} m", val);
        }

        public static string EvaluateOverlayGeo(string OverlayGeo, Func<string, string> evalFormula)
        {
            var val = string.Empty;
            try
            {
                // A null formula or a null result leaves the empty string; an XPath error falls
                // back to the raw input, and other exceptions propagate.
                val = evalFormula?.Invoke(OverlayGeo) ?? val;
            }
            catch (NRosa.Xpath.XPathException)
            {
                val = OverlayGeo;
            }

            // A value wrapped in single quotes has every single quote removed, including inner
            // ones, so "'a'b'" becomes "ab".
            val = val.HasValue() && val.StartsWith("'") && val.EndsWith("'") ? val.Replace("'", "") : val;
            if (val.IsValidUrl())
            {
                // The content found at the URL replaces the value, with a 10-second timeout; a
                // null response keeps the URL itself.
                using (var client = new JsonServiceClient { Timeout = new TimeSpan(0, 0, 10) })
                {
                    val = client.Get<string>(val) ?? val;
                }
            }
            return val;
        }

        public static List<LocationIQPlace> Geocode(string query)
        {
            try
            {
                // The query is placed into the geocoding template with SharedUtils.FormatSafe, and
                // the response body is parsed as a list of places.
                var places = SharedUtils.FormatSafe(LOCATIONIQ_GEOCODE_URL, new object[] { query }).GetJsonFromUrl().FromJson<List<LocationIQPlace>>();
                return places;
            }
            catch (Exception ex) { throw ex; }
        }

        public static List<LocationIQPlace> ReverseGeocode(double lat, double lon)
        {
            try
            {
                var places = SharedUtils.FormatSafe(LOCATIONIQ_REVERSE_URL, new object[] { lat, lon }).GetJsonFromUrl().FromJson<List<LocationIQPlace>>();
                return places;
            }
            catch (Exception ex) { throw ex; }
        }
    }

    /// <summary>
    /// DataMember names match the JSON keys of the geocoding response.
    /// </summary>
    [DataContract]
    public class LocationIQPlace
    {
        [DataMember(Name = "display_name")]
        public string DisplayName { get; set; }
        [DataMember(Name = "address")]
        public LocationIQAddress Address { get; set; }
        [DataMember(Name = "lat")]
        public double Lat { get; set; }
        [DataMember(Name = "lon")]
        public double Lon { get; set; }
    }

    /// <summary>
    /// DataMember names match the JSON keys of a routing response: routes, then features, each with
    /// a geometry and attributes.
    /// </summary>
    [DataContract]
    public class ArcGisRouteResponse
    {
        [DataMember(Name = "routes")]
        public ArcGisRoutePoint Routes { get; set; }
    }

    [DataContract]
    public class ArcGisRoutePoint
    {
        [DataMember(Name = "features")]
        public List<ArcGisLegFeatures> Features { get; set; }
    }

    [DataContract]
    public class ArcGisLegFeatures
    {
        [DataMember(Name = "geometry")]
        public ArcGisRouteGeometry Geometry { get; set; }
        [DataMember(Name = "attributes")]
        public ArcGisRouteAttributes Attributes { get; set; }
    }

    [DataContract]
    public class ArcGisRouteAttributes
    {
        /// <summary>
        /// Distance is read from the response's kilometer total.
        /// </summary>
        [DataMember(Name = "Total_Kilometers")]
        public double Distance { get; set; }
        [DataMember(Name = "Total_TravelTime")]
        public double Duration { get; set; }
    }

    [DataContract]
    public class ArcGisRouteGeometry
    {
        /// <summary>
        /// One list per path, each point a double array of coordinates.
        /// </summary>
        [DataMember(Name = "paths")]
        public List<double[]>[] Coordinates { get; set; }
    }
}
