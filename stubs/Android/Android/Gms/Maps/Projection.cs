// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    /// <summary>Screen geometry of the map at the camera position it was taken at (tilt is not modelled).</summary>
    public sealed class Projection : Java.Lang.Object
    {
        internal Projection(CameraPosition camera, int width, int height, float density)
        {
            double world = WebMercator.WorldPixels(camera.Zoom, density);
            double cx = WebMercator.X(camera.Target.Longitude) * world;
            double cy = WebMercator.Y(camera.Target.Latitude) * world;
            double angle = camera.Bearing * Math.PI / 180;
            LatLng Corner(double dx, double dy)
            {
                // Screen offsets from the centre, turned by the bearing into world offsets.
                double wx = dx * Math.Cos(angle) - dy * Math.Sin(angle);
                double wy = dx * Math.Sin(angle) + dy * Math.Cos(angle);
                return WebMercator.ToLatLng((cx + wx) / world, (cy + wy) / world);
            }
            VisibleRegion = new VisibleRegion(
                Corner(-width / 2.0, height / 2.0),
                Corner(width / 2.0, height / 2.0),
                Corner(-width / 2.0, -height / 2.0),
                Corner(width / 2.0, -height / 2.0));
        }

        public VisibleRegion VisibleRegion { get; }
    }
}
