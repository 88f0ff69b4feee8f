// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    /// <summary>
    /// The map projection: a point's place on the square world map, x and y in [0, 1] (x eastwards from -180°,
    /// y southwards from the top edge). At zoom z the world is 256·2^z dp wide.
    /// </summary>
    static class WebMercator
    {
        public const double MinZoom = 2;
        public const double MaxZoom = 21;

        public static double X(double longitude) => (longitude + 180.0) / 360.0;

        public static double Y(double latitude)
        {
            double sin = Math.Sin(latitude * Math.PI / 180.0);
            sin = Math.Max(-0.9999, Math.Min(0.9999, sin));
            return 0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI);
        }

        public static LatLng ToLatLng(double x, double y)
        {
            double longitude = x * 360.0 - 180.0;
            double latitude = 90.0 - 360.0 * Math.Atan(Math.Exp((y - 0.5) * 2 * Math.PI)) / Math.PI;
            return new LatLng(latitude, longitude);
        }

        /// <summary>World width in pixels at a zoom level.</summary>
        public static double WorldPixels(double zoom, float density) => 256.0 * density * Math.Pow(2, zoom);

        public static float ClampZoom(double zoom) => (float)Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
    }
}
