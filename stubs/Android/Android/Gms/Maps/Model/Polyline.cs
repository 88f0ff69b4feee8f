// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System.Collections.Generic;

namespace Android.Gms.Maps.Model
{
    /// <summary>A line drawn on a map.</summary>
    public sealed class Polyline : Java.Lang.Object
    {
        readonly GoogleMap map;

        internal Polyline(GoogleMap map, PolylineOptions options)
        {
            this.map = map;
            Points = new List<LatLng>(options.Points);
            Color = options.Color;
            Width = options.Width;
        }

        public IList<LatLng> Points { get; }

        public int Color { get; }

        public float Width { get; }

        public void Remove()
        {
            map.RemovePolyline(this);
        }
    }
}
