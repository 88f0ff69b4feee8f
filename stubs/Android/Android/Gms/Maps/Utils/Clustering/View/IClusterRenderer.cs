// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections.Generic;

namespace Android.Gms.Maps.Utils.Clustering.View
{
    /// <summary>Shows clusters and items on the map.</summary>
    public interface IClusterRenderer
    {
        /// <summary>Replaces what is shown with these clusters.</summary>
        void OnClustersChanged(ICollection<ICluster> clusters);

        /// <summary>Takes everything this renderer shows off the map.</summary>
        void OnRemove();

        void SetAnimation(bool animate);
    }
}
