// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Runtime;

namespace Android.Gms.Location
{
    /// <summary>Receives fixes from the fused location provider.</summary>
    public interface ILocationListener : IJavaObject
    {
        void OnLocationChanged(Android.Locations.Location location);
    }
}
