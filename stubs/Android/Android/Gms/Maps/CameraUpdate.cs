// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    /// <summary>A camera move, worked out against the map it is applied to.</summary>
    public sealed class CameraUpdate : Java.Lang.Object
    {
        readonly Func<GoogleMap, CameraPosition> apply;

        internal CameraUpdate(Func<GoogleMap, CameraPosition> apply)
        {
            this.apply = apply;
        }

        internal CameraPosition Apply(GoogleMap map) => apply(map);
    }
}
