// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>The four corners of the part of the map on screen ("far" is the top edge).</summary>
    public sealed class VisibleRegion : Java.Lang.Object
    {
        internal VisibleRegion(LatLng nearLeft, LatLng nearRight, LatLng farLeft, LatLng farRight)
        {
            NearLeft = nearLeft;
            NearRight = nearRight;
            FarLeft = farLeft;
            FarRight = farRight;
        }

        public LatLng NearLeft { get; }

        public LatLng NearRight { get; }

        public LatLng FarLeft { get; }

        public LatLng FarRight { get; }
    }
}
