// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System.Collections.Generic;
using Android.Gms.Common.Apis;
using Android.StandIn;

namespace Android.Gms.Location
{
    /// <summary>
    /// The fused provider behind LocationServices.FusedLocationApi: it keeps the listeners that asked for updates and
    /// hands each fix the host delivers to those whose client is still connected, on the main thread.
    /// </summary>
    sealed class FusedLocationProvider : IFusedLocationProviderApi
    {
        sealed class Registration
        {
            public GoogleApiClient Client;
            public ILocationListener Listener;
        }

        readonly List<Registration> registrations = new List<Registration>();

        public void RequestLocationUpdates(GoogleApiClient client, LocationRequest request, ILocationListener listener)
        {
            if (client == null || listener == null || !client.IsConnected)
                return;
            lock (registrations)
            {
                registrations.RemoveAll(r => r.Listener == listener);
                registrations.Add(new Registration { Client = client, Listener = listener });
            }
        }

        public void RemoveLocationUpdates(GoogleApiClient client, ILocationListener listener)
        {
            lock (registrations)
                registrations.RemoveAll(r => r.Listener == listener);
        }

        public void Deliver(Android.Locations.Location location)
        {
            var listeners = new List<ILocationListener>();
            lock (registrations)
            {
                registrations.RemoveAll(r => !r.Client.IsConnected);
                foreach (var r in registrations)
                    listeners.Add(r.Listener);
            }
            foreach (var listener in listeners)
                MainThread.Post(() => listener.OnLocationChanged(location));
        }
    }
}
