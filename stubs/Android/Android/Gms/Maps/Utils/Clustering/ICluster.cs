// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections;
using Android.Gms.Maps.Model;
using Android.Runtime;

namespace Android.Gms.Maps.Utils.Clustering
{
    /// <summary>A group of cluster items shown as one marker.</summary>
    public interface ICluster : IJavaObject
    {
        LatLng Position { get; }

        /// <summary>The items (each an IClusterItem).</summary>
        ICollection Items { get; }

        int Size { get; }
    }
}
