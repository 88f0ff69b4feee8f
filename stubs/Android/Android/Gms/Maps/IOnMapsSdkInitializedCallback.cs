// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Runtime;

namespace Android.Gms.Maps
{
    /// <summary>Told which renderer the maps SDK initialised with.</summary>
    public interface IOnMapsSdkInitializedCallback : IJavaObject
    {
        void OnMapsSdkInitialized(MapsInitializer.Renderer renderer);
    }
}
