// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>How a point feature's marker is drawn. SetPolygonFillColor is the name the app calls (it sets the marker colour).</summary>
    public class GeoJsonPointStyle : Java.Lang.Object
    {
        public GeoJsonPointStyle()
        {
        }

        public int? Color { get; private set; }

        public void SetPolygonFillColor(int color)
        {
            Color = color;
        }
    }
}
