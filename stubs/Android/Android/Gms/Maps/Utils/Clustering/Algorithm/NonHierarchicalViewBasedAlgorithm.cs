// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System;
using System.Collections;
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    /// <summary>
    /// Distance-based clustering of the items in view: only items inside a window of the given view size around the
    /// camera target are grouped; each ungrouped item takes in the items within 100 world pixels (at 256-pixel tiles)
    /// of it, and an item already taken moves to a nearer centre.
    /// </summary>
    public class NonHierarchicalViewBasedAlgorithm : Java.Lang.Object, IAlgorithm
    {
        /// <summary>
        /// Fixed at 100 here, whereas the library's distance-based algorithms let
        /// setMaxDistanceBetweenClusteredItems change this distance.
        /// </summary>
        const double MaxDistanceAtZoom = 100;

        readonly List<Java.Lang.Object> items = new List<Java.Lang.Object>();
        readonly int viewWidth;
        readonly int viewHeight;
        LatLng mapCenter;

        public NonHierarchicalViewBasedAlgorithm(int screenWidth, int screenHeight)
        {
            viewWidth = screenWidth;
            viewHeight = screenHeight;
        }

        public ICollection Items => items.ToArray();

        public void AddItems(ICollection newItems)
        {
            if (newItems == null)
                return;
            foreach (var o in newItems)
                if (o is Java.Lang.Object item && o is IClusterItem)
                    items.Add(item);
        }

        public void ClearItems() => items.Clear();

        public void OnCameraChange(CameraPosition position)
        {
            mapCenter = position.Target;
        }

        public ICollection<ICluster> GetClusters(float zoom)
        {
            int discreteZoom = (int)zoom;
            double scale = Math.Pow(2, discreteZoom) * 256;
            double span = MaxDistanceAtZoom / scale;
            var candidates = new List<(Java.Lang.Object Item, double X, double Y)>();
            foreach (var item in items)
            {
                var p = ((IClusterItem)item).Position;
                if (p == null)
                    continue;
                double x = WebMercator.X(p.Longitude), y = WebMercator.Y(p.Latitude);
                if (InView(x, y, scale))
                    candidates.Add((item, x, y));
            }

            var results = new List<ICluster>();
            var assigned = new Dictionary<int, (StaticCluster Cluster, double Distance)>();
            for (int i = 0; i < candidates.Count; i++)
            {
                if (assigned.ContainsKey(i))
                    continue;
                var c = candidates[i];
                var near = new List<int>();
                for (int j = 0; j < candidates.Count; j++)
                    if (Math.Abs(candidates[j].X - c.X) <= span / 2 && Math.Abs(candidates[j].Y - c.Y) <= span / 2)
                        near.Add(j);
                var cluster = new StaticCluster(((IClusterItem)c.Item).Position);
                results.Add(cluster);
                foreach (var j in near)
                {
                    double dx = candidates[j].X - c.X, dy = candidates[j].Y - c.Y;
                    double distance = dx * dx + dy * dy;
                    if (assigned.TryGetValue(j, out var existing))
                    {
                        if (existing.Distance <= distance)
                            continue;
                        existing.Cluster.Remove(candidates[j].Item);
                    }
                    assigned[j] = (cluster, distance);
                    cluster.Add(candidates[j].Item);
                }
            }
            return results;
        }

        bool InView(double x, double y, double scale)
        {
            if (mapCenter == null)
                return false;
            double cx = WebMercator.X(mapCenter.Longitude), cy = WebMercator.Y(mapCenter.Latitude);
            double halfWidth = viewWidth / scale / 2, halfHeight = viewHeight / scale / 2;
            if (Math.Abs(y - cy) > halfHeight)
                return false;
            double dx = Math.Abs(x - cx);
            return Math.Min(dx, 1 - dx) <= halfWidth;
        }
    }
}
