// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    /// <summary>Makes camera moves.</summary>
    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewCameraPosition(CameraPosition cameraPosition)
        {
            var target = cameraPosition.Target;
            var zoom = WebMercator.ClampZoom(cameraPosition.Zoom);
            var tilt = cameraPosition.Tilt;
            var bearing = cameraPosition.Bearing;
            return new CameraUpdate(map => new CameraPosition(target, zoom, tilt, bearing));
        }

        /// <summary>
        /// Internal in this stub, so the app can't call it, unlike Google Maps, whose
        /// CameraUpdateFactory.NewLatLng is public; it moves the target and keeps the map's current
        /// zoom, tilt and bearing, read when the update is applied.
        /// </summary>
        internal static CameraUpdate NewLatLng(LatLng latLng)
        {
            return new CameraUpdate(map =>
            {
                var c = map.CameraPosition;
                return new CameraPosition(latLng, c.Zoom, c.Tilt, c.Bearing);
            });
        }

        public static CameraUpdate NewLatLngZoom(LatLng latLng, float zoom)
        {
            return new CameraUpdate(map =>
            {
                var c = map.CameraPosition;
                return new CameraPosition(latLng, WebMercator.ClampZoom(zoom), c.Tilt, c.Bearing);
            });
        }

        /// <summary>Fits the bounds into the map's own size less the padding (pixels); bearing and tilt become 0.</summary>
        public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding)
        {
            return new CameraUpdate(map =>
            {
                if (map.Width <= 0 || map.Height <= 0)
                    throw new Java.Lang.IllegalStateException("Map size can't be 0. Most likely, layout has not yet occured for the map view.");
                return Fit(bounds, map.Width, map.Height, padding, map.Density);
            });
        }

        /// <summary>Fits the bounds into a map of the given size (pixels) less the padding; bearing and tilt become 0.</summary>
        public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int width, int height, int padding)
        {
            return new CameraUpdate(map => Fit(bounds, width, height, padding, map.Density));
        }

        static CameraPosition Fit(LatLngBounds bounds, int width, int height, int padding, float density)
        {
            double x1 = WebMercator.X(bounds.Southwest.Longitude);
            double x2 = WebMercator.X(bounds.Northeast.Longitude);
            if (x2 < x1)
                x2 += 1;
            double y1 = WebMercator.Y(bounds.Northeast.Latitude);
            double y2 = WebMercator.Y(bounds.Southwest.Latitude);
            double availableWidth = Math.Max(1, width - 2 * padding);
            double availableHeight = Math.Max(1, height - 2 * padding);
            double world = WebMercator.WorldPixels(0, density);
            double zoomX = x2 - x1 > 0 ? Math.Log(availableWidth / (world * (x2 - x1)), 2) : WebMercator.MaxZoom;
            double zoomY = y2 - y1 > 0 ? Math.Log(availableHeight / (world * (y2 - y1)), 2) : WebMercator.MaxZoom;
            double cx = (x1 + x2) / 2;
            if (cx >= 1)
                cx -= 1;
            var target = WebMercator.ToLatLng(cx, (y1 + y2) / 2);
            return new CameraPosition(target, WebMercator.ClampZoom(Math.Min(zoomX, zoomY)), 0, 0);
        }
    }
}
