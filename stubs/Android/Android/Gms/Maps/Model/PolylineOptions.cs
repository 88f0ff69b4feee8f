// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System.Collections.Generic;

namespace Android.Gms.Maps.Model
{
    /// <summary>What a new polyline looks like and which points it joins.</summary>
    public sealed class PolylineOptions : Java.Lang.Object
    {
        public PolylineOptions()
        {
        }

        internal List<LatLng> Points { get; } = new List<LatLng>();

        internal int Color { get; private set; } = unchecked((int)0xFF000000);

        internal float Width { get; private set; } = 10;

        public PolylineOptions Add(LatLng point)
        {
            Points.Add(point);
            return this;
        }

        public PolylineOptions InvokeColor(int color)
        {
            Color = color;
            return this;
        }

        public PolylineOptions InvokeWidth(float width)
        {
            Width = width;
            return this;
        }
    }
}
