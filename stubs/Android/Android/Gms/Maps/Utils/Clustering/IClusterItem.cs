// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using Android.Gms.Maps.Model;
using Android.Runtime;

namespace Android.Gms.Maps.Utils.Clustering
{
    /// <summary>An item the cluster manager places on the map.</summary>
    public interface IClusterItem : IJavaObject
    {
        LatLng Position { get; }

        string Snippet { get; }

        string Title { get; }
    }
}
