// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Utils.Data.GeoJson
{
    /// <summary>How a line feature is drawn. SetPolygonStrokeWidth is the name the app calls (it sets the line width).</summary>
    public class GeoJsonLineStringStyle : Java.Lang.Object
    {
        public GeoJsonLineStringStyle()
        {
        }

        public float Width { get; private set; } = 10;

        public int Color { get; set; } = unchecked((int)0xFF000000);

        public void SetPolygonStrokeWidth(int strokeWidth)
        {
            Width = strokeWidth;
        }
    }
}
