// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Runtime;

namespace Android.Gms.Maps
{
    /// <summary>Told when a map is ready to use.</summary>
    public interface IOnMapReadyCallback : IJavaObject
    {
        void OnMapReady(GoogleMap googleMap);
    }
}
