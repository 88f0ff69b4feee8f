// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.UI;

namespace Android.Gms.Maps.Utils.Clustering.View
{
    /// <summary>
    /// Puts clusters and items on the map as markers, with the hooks of the utility library: groups that
    /// ShouldRenderAsCluster picks get one marker with a bucket label, the others one marker per item. An item that
    /// stays on its own keeps its marker (and its open info window) from one clustering to the next.
    /// </summary>
    public class DefaultClusterRenderer : Java.Lang.Object, IClusterRenderer
    {
        static readonly int[] Buckets = { 10, 20, 50, 100, 200, 500, 1000 };
        const int MinClusterSize = 4;

        readonly GoogleMap map;
        readonly IconGenerator iconGenerator;
        readonly Dictionary<Java.Lang.Object, Marker> itemMarkers = new Dictionary<Java.Lang.Object, Marker>();
        readonly Dictionary<Marker, Java.Lang.Object> markerItems = new Dictionary<Marker, Java.Lang.Object>();
        readonly Dictionary<Marker, ICluster> clusterMarkers = new Dictionary<Marker, ICluster>();
        readonly Dictionary<int, BitmapDescriptor> icons = new Dictionary<int, BitmapDescriptor>();
        bool animate = true;

        public DefaultClusterRenderer(Context context, GoogleMap map, ClusterManager clusterManager)
        {
            this.map = map;
            iconGenerator = new IconGenerator(context);
        }

        public void SetAnimation(bool animate)
        {
            this.animate = animate;
        }

        /// <summary>The marker showing this item, or null while it is inside a cluster or off screen.</summary>
        public virtual Marker GetMarker(Java.Lang.Object clusterItem)
        {
            return clusterItem != null && itemMarkers.TryGetValue(clusterItem, out var marker) ? marker : null;
        }

        /// <summary>The item a marker shows (null for a cluster marker).</summary>
        public Java.Lang.Object GetClusterItem(Marker marker)
        {
            return marker != null && markerItems.TryGetValue(marker, out var item) ? item : null;
        }

        /// <summary>The cluster a marker shows (null for an item marker).</summary>
        public ICluster GetCluster(Marker marker)
        {
            return marker != null && clusterMarkers.TryGetValue(marker, out var cluster) ? cluster : null;
        }

        protected virtual bool ShouldRenderAsCluster(ICluster cluster)
        {
            return cluster.Size >= MinClusterSize;
        }

        /// <summary>Gives the item's marker its title and snippet (the snippet alone becomes the title).</summary>
        protected virtual void OnBeforeClusterItemRendered(Java.Lang.Object item, MarkerOptions markerOptions)
        {
            var clusterItem = (IClusterItem)item;
            if (clusterItem.Title != null && clusterItem.Snippet != null)
            {
                markerOptions.SetTitle(clusterItem.Title);
                markerOptions.SetSnippet(clusterItem.Snippet);
            }
            else if (clusterItem.Title != null)
                markerOptions.SetTitle(clusterItem.Title);
            else if (clusterItem.Snippet != null)
                markerOptions.SetTitle(clusterItem.Snippet);
        }

        protected virtual void OnClusterItemRendered(Java.Lang.Object clusterItem, Marker marker)
        {
        }

        /// <summary>Gives the cluster marker the icon of its bucket (label and colour).</summary>
        protected virtual void OnBeforeClusterRendered(ICluster cluster, MarkerOptions markerOptions)
        {
            int bucket = GetBucket(cluster);
            if (!icons.TryGetValue(bucket, out var descriptor))
            {
                iconGenerator.SetBackground(new Android.Graphics.Drawables.ColorDrawable(new Android.Graphics.Color(GetColor(bucket))));
                descriptor = BitmapDescriptorFactory.FromBitmap(iconGenerator.MakeIcon(GetClusterText(bucket)));
                icons[bucket] = descriptor;
            }
            markerOptions.SetIcon(descriptor);
        }

        /// <summary>From blue for small clusters to red for large ones (HSV hue 220 down to 0, saturation 1, value 0.6).</summary>
        protected virtual int GetColor(int clusterSize)
        {
            const float hueRange = 220;
            const float sizeRange = 300;
            float size = Math.Min(clusterSize, sizeRange);
            float hue = (sizeRange - size) * (sizeRange - size) / (sizeRange * sizeRange) * hueRange;
            return HsvToArgb(hue, 1f, 0.6f);
        }

        protected virtual string GetClusterText(int bucket)
        {
            return bucket < Buckets[0] ? bucket.ToString() : bucket + "+";
        }

        protected virtual int GetBucket(ICluster cluster)
        {
            int size = cluster.Size;
            if (size <= Buckets[0])
                return size;
            for (int i = 0; i < Buckets.Length - 1; i++)
                if (size < Buckets[i + 1])
                    return Buckets[i];
            return Buckets[Buckets.Length - 1];
        }

        public void OnClustersChanged(ICollection<ICluster> clusters)
        {
            foreach (var marker in clusterMarkers.Keys)
                marker.Remove();
            clusterMarkers.Clear();

            var shownItems = new HashSet<Java.Lang.Object>();
            var singles = new List<Java.Lang.Object>();
            foreach (var cluster in clusters)
            {
                if (ShouldRenderAsCluster(cluster))
                {
                    var options = new MarkerOptions().SetPosition(cluster.Position);
                    OnBeforeClusterRendered(cluster, options);
                    clusterMarkers[map.AddMarker(options)] = cluster;
                    continue;
                }
                foreach (Java.Lang.Object item in cluster.Items)
                {
                    shownItems.Add(item);
                    singles.Add(item);
                }
            }

            foreach (var pair in new List<KeyValuePair<Java.Lang.Object, Marker>>(itemMarkers))
                if (!shownItems.Contains(pair.Key) || pair.Key.IsDisposed)
                {
                    pair.Value.Remove();
                    itemMarkers.Remove(pair.Key);
                    markerItems.Remove(pair.Value);
                }

            foreach (var item in singles)
            {
                if (itemMarkers.TryGetValue(item, out var existing))
                {
                    existing.Position = ((IClusterItem)item).Position;
                    continue;
                }
                var options = new MarkerOptions().SetPosition(((IClusterItem)item).Position);
                OnBeforeClusterItemRendered(item, options);
                var marker = map.AddMarker(options);
                itemMarkers[item] = marker;
                markerItems[marker] = item;
                OnClusterItemRendered(item, marker);
            }
        }

        public void OnRemove()
        {
            foreach (var marker in clusterMarkers.Keys)
                marker.Remove();
            foreach (var marker in markerItems.Keys)
                marker.Remove();
            clusterMarkers.Clear();
            itemMarkers.Clear();
            markerItems.Clear();
        }

        static int HsvToArgb(float hue, float saturation, float value)
        {
            float c = value * saturation;
            float x = c * (1 - Math.Abs(hue / 60f % 2 - 1));
            float m = value - c;
            float r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            int R = (int)Math.Round((r + m) * 255), G = (int)Math.Round((g + m) * 255), B = (int)Math.Round((b + m) * 255);
            return unchecked((int)0xFF000000) | (R << 16) | (G << 8) | B;
        }
    }
}
