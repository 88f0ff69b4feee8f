// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Gms.Common.Apis;

namespace Android.Gms.Location
{
    /// <summary>The fused location provider, used through a connected GoogleApiClient.</summary>
    public interface IFusedLocationProviderApi
    {
        void RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener);

        void RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener);
    }
}
