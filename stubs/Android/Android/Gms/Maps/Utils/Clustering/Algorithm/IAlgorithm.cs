// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections;
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    /// <summary>Groups cluster items for a zoom level.</summary>
    public interface IAlgorithm
    {
        /// <summary>The items (each an IClusterItem).</summary>
        ICollection Items { get; }

        void AddItems(ICollection items);

        void ClearItems();

        ICollection<ICluster> GetClusters(float zoom);

        /// <summary>Told where the camera now is, after each move.</summary>
        void OnCameraChange(CameraPosition position);
    }
}
