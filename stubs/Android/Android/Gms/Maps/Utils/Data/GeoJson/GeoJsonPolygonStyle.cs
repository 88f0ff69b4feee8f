// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>How a polygon feature is drawn.</summary>
    public class GeoJsonPolygonStyle : Java.Lang.Object
    {
        public GeoJsonPolygonStyle()
        {
        }

        public float StrokeWidth { get; private set; } = 10;

        public int StrokeColor { get; set; } = unchecked((int)0xFF000000);

        public int FillColor { get; set; }

        public void SetPolygonStrokeWidth(float strokeWidth)
        {
            StrokeWidth = strokeWidth;
        }
    }
}
