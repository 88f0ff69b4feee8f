using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// Reads and writes positions and addresses as stored in answers, and does the geometry the
    /// formulas need. A position is stored as "lat lon alt acc heading" (GeoPosition.ToDataString),
    /// optionally followed by '|' and the address (GeoAddress.ToDataString); a list of positions
    /// is separated by ';'.
    /// </summary>
    public static class GeoUtils
    {
        const double EARTH_RADIUS_KMS = 6371.0088;
        const double KMS_PER_MILE = 1.609344;

        static readonly string[] CompassPoints = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
        static readonly char[] PositionSeparators = { ' ', '\t', '\r', '\n', ',' };

        /// <summary>
        /// Position at the start of the text: latitude and longitude are required, altitude,
        /// accuracy and heading are optional. Anything after '|' (an address) is ignored. Null
        /// when there is no valid position.
        /// </summary>
        public static GeoPosition ToGeoPosition(this string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var pipe = value.IndexOf('|');
            var text = pipe < 0 ? value : value.Substring(0, pipe);
            var parts = text.Split(PositionSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return null;

            var numbers = new double[Math.Min(parts.Length, 5)];
            for (var i = 0; i < numbers.Length; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, SharedUtils.FormatCulture, out numbers[i]))
                    return null;
            }

            if (Math.Abs(numbers[0]) > 90 || Math.Abs(numbers[1]) > 180)
                return null;

            return new GeoPosition
            {
                Latitude = numbers[0],
                Longitude = numbers[1],
                Altitude = numbers.Length > 2 ? numbers[2] : 0,
                Accuracy = numbers.Length > 3 ? numbers[3] : 0,
                Heading = numbers.Length > 4 ? numbers[4] : 0,
            };
        }

        /// <summary>
        /// Positions separated by ';', as in a shape or a trace. Entries that are not positions
        /// are skipped; null when none is left.
        /// </summary>
        public static List<GeoPosition> ToGeoPositionList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var list = value.Split(';')
                .Select(ToGeoPosition)
                .Where(p => p != null)
                .ToList();
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Address held in the text: what follows the position when the text starts with one,
        /// otherwise the whole text. Null when there is no address.
        /// </summary>
        public static GeoAddress ToGeoAddress(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            var pipe = value.IndexOf('|');
            if (pipe < 0)
                return null;

            if (ToGeoPosition(value.Substring(0, pipe)) != null)
                value = value.Substring(pipe + 1);

            return GeoAddress.FromDataString(value);
        }

        /// <summary>
        /// Great-circle (haversine) distance in the given unit.
        /// </summary>
        public static double DistanceTo(this ILatLng from, ILatLng to, GeoDistanceUnit unit)
        {
            var dLat = DegreeToRadian(to.Latitude - from.Latitude);
            var dLon = DegreeToRadian(to.Longitude - from.Longitude);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                    + Math.Cos(DegreeToRadian(from.Latitude)) * Math.Cos(DegreeToRadian(to.Latitude))
                    * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            var kms = EARTH_RADIUS_KMS * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return unit == GeoDistanceUnit.Miles ? kms / KMS_PER_MILE : kms;
        }

        /// <summary>
        /// Whether the point lies inside the polygon (ray casting on latitude and longitude). The
        /// polygon needs three corners; it is closed automatically.
        /// </summary>
        public static bool IsInPolygon(ILatLng point, IReadOnlyList<ILatLng> polygon)
        {
            if (point == null || polygon == null || polygon.Count < 3)
                return false;

            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var pi = polygon[i];
                var pj = polygon[j];
                if ((pi.Latitude > point.Latitude) != (pj.Latitude > point.Latitude)
                    && point.Longitude < (pj.Longitude - pi.Longitude) * (point.Latitude - pi.Latitude) / (pj.Latitude - pi.Latitude) + pi.Longitude)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        public static double DegreeToRadian(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static double RadianToDegree(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        /// <summary>
        /// Degrees from an EXIF GPS value "deg/1,min/1,sec/100"; a plain decimal is also read.
        /// Gives 0 when the value cannot be read.
        /// </summary>
        public static double ToGeoDegrees(string exifValue)
        {
            if (string.IsNullOrWhiteSpace(exifValue))
                return 0;

            var parts = exifValue.Split(',');
            var result = 0.0;
            var divisor = 1.0;
            for (var i = 0; i < parts.Length && i < 3; i++)
            {
                var rational = parts[i].Trim().Split('/');
                if (!double.TryParse(rational[0], NumberStyles.Float, SharedUtils.FormatCulture, out var number))
                    return 0;
                if (rational.Length > 1)
                {
                    if (!double.TryParse(rational[1], NumberStyles.Float, SharedUtils.FormatCulture, out var denominator) || denominator == 0)
                        return 0;
                    number /= denominator;
                }

                result += number / divisor;
                divisor *= 60;
            }

            return result;
        }

        /// <summary>
        /// Coordinate or heading for display: "lat" and "lon" as degrees, minutes and seconds with
        /// the hemisphere (51°30'26.4"N), "dir" as whole degrees with the compass point (135° SE).
        /// Any other kind gives the plain number.
        /// </summary>
        public static string FormatGps(double value, string kind)
        {
            switch (kind?.ToLowerInvariant())
            {
                case "lat":
                    return ToDegreesMinutesSeconds(value, value < 0 ? "S" : "N");
                case "lon":
                    return ToDegreesMinutesSeconds(value, value < 0 ? "W" : "E");
                case "dir":
                    var heading = Math.Round(((value % 360) + 360) % 360) % 360;
                    var point = CompassPoints[(int)Math.Round(heading / 45.0) % CompassPoints.Length];
                    return $"{heading.ToString("0", SharedUtils.FormatCulture)}° {point}";
                default:
                    return value.ToString(SharedUtils.FormatCulture);
            }
        }

        /// <summary>
        /// The number cut (not rounded) to at most maxDecimals decimals, and fewer when that would
        /// give more than maxDigits digits in all; whole digits are never dropped. For example
        /// with 3 and 4: 4.56789 gives "4.567", 123.456 gives "123.4" and 12345.6 gives "12345".
        /// </summary>
        public static string TruncateDouble(double value, int maxDecimals, int maxDigits)
        {
            var whole = Math.Truncate(Math.Abs(value));
            var wholeDigits = whole < 1 ? 1 : (int)Math.Floor(Math.Log10(whole)) + 1;
            var decimals = Math.Max(0, Math.Min(maxDecimals, maxDigits - wholeDigits));
            var factor = Math.Pow(10, decimals);
            var truncated = Math.Truncate(value * factor) / factor;
            var format = decimals == 0 ? "0" : "0." + new string('#', decimals);
            return truncated.ToString(format, SharedUtils.FormatCulture);
        }

        static string ToDegreesMinutesSeconds(double value, string hemisphere)
        {
            var abs = Math.Abs(value);
            var degrees = Math.Floor(abs);
            var minutesFull = (abs - degrees) * 60;
            var minutes = Math.Floor(minutesFull);
            var seconds = Math.Round((minutesFull - minutes) * 60, 1);
            if (seconds >= 60)
            {
                seconds = 0;
                minutes++;
            }
            if (minutes >= 60)
            {
                minutes = 0;
                degrees++;
            }

            return string.Format(SharedUtils.FormatCulture, "{0}°{1}'{2:0.0}\"{3}", degrees, minutes, seconds, hemisphere);
        }
    }
}
