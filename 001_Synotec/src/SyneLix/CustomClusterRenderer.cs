/*
 * Customises how the map clustering library draws markers. Clusters are drawn as a bordered circle
 * filled with ClusterBackground and labelled with their exact size. Single items get a circle
 * filled with their IconColor, labelled with how many items share their point, and that icon is
 * cached per item. ShouldRenderAsCluster recounts items per coordinate on each call, and the zoom
 * passed to SetZoom decides when clusters break apart. The one shared CircleBackground drawable is
 * recoloured just before each icon is built, so icon creation depends on that order.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Clustering;
using Android.Gms.Maps.Utils.Clustering.View;
using Android.Gms.Maps.Utils.UI;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Runtime;
using Android.Text;
using SyneLix.Utils;
using Synotec.Common;
using static Android.App.ActionBar;

namespace SyneLix {
    public class CustomClusterRenderer : DefaultClusterRenderer {
        /// <summary>
        /// Each item's icon is built once. Later changes to its IconColor or DataIndicesAtSamePoint
        /// do not reach an icon that is already cached.
        /// </summary>
        Dictionary<ClusterItem, BitmapDescriptor> _icons = new Dictionary<ClusterItem, BitmapDescriptor>();
        private float _density;
        private float _currentZoomLevel;

        public CustomClusterRenderer(Context context, GoogleMap map, ClusterManager mgr) : base(context, map, mgr) {
            _density = context.Resources.DisplayMetrics.Density;
            this.MarkerIcons = new IconGenerator(context);
            this.MarkerIcons.SetTextAppearance(1);
            // This builds the background with a 1 dp border and also creates the CircleBackground
            // that later methods recolour.
            this.MarkerIcons.SetBackground(MakeIconClusterBackground(1));
        }

        public Color ClusterBackground {
            get; set;
        }

        public IconGenerator MarkerIcons {
            get; set;
        }

        public ShapeDrawable CircleBackground {
            get; set;
        }

        /// <summary>
        /// The renderer only learns the zoom through this call; until it is made, the zoom counts
        /// as 0.
        /// </summary>
        public void SetZoom(float newZoom) {
            _currentZoomLevel = newZoom;
        }

        protected override bool ShouldRenderAsCluster(ICluster cluster) {
            Dictionary<string, int> markerCount = new Dictionary<string, int>();
            int curCount;

            foreach (ClusterItem item in cluster.Items) {
                // Coordinates are keyed as longitude text, a space, then latitude text. Two items
                // at latitude 51.5 and longitude -0.12 share the key "-0.12 51.5", so each gets a
                // count of 2. Counts cover only this cluster's items.
                if (markerCount.TryGetValue(item.Point.Longitude.ToString() + " " + item.Point.Latitude.ToString(), out curCount)) {
                    markerCount[item.Point.Longitude.ToString() + " " + item.Point.Latitude.ToString()] = curCount + 1;
                }
                else {
                    markerCount.Add(item.Point.Longitude.ToString() + " " + item.Point.Latitude.ToString(), 1);
                }
            }

            foreach (ClusterItem item in cluster.Items) {
                item.DataIndicesAtSamePoint = markerCount[item.Point.Longitude.ToString() + " " + item.Point.Latitude.ToString()];
            }

            // At zoom 14 or more, every item is drawn on its own.
            if (_currentZoomLevel >= 14f) {
                return false;
            }

            // Any cluster of two or more items is grouped, whatever minimum size the base renderer
            // uses.
            if (cluster.Items.Count > 1) {
                return true;
            }
            else {
                return base.ShouldRenderAsCluster(cluster);
            }
        }

        public override Marker GetMarker(Java.Lang.Object p0) {
            var marker = base.GetMarker(p0);

            // The Tag carries DataIndex, which lets marker handlers map a marker back to its data.
            marker.Tag = (p0 as ClusterItem).DataIndex;
            marker.Title = (p0 as ClusterItem).Title;
            marker.Snippet = (p0 as ClusterItem).Snippet;

            return marker;
        }

        protected LayerDrawable MakeIconClusterBackground(int borderWidth) {
            CircleBackground = new ShapeDrawable(new OvalShape());
            CircleBackground.Paint.Color = Color.Gray;

            ShapeDrawable outline = new ShapeDrawable(new OvalShape());
            outline.Paint.Color = Android.Graphics.Color.Black;

            LayerDrawable layerDrawable = new LayerDrawable(new Drawable[] { outline, CircleBackground });

            // Converts dp to pixels. At a density of 2.0, a borderWidth of 1 gives a 2 px black
            // ring around the inset fill.
            int pxBorder = (int)(this._density * borderWidth);

            layerDrawable.SetLayerInset(1, pxBorder, pxBorder, pxBorder, pxBorder);
            return layerDrawable;
        }

        protected override void OnBeforeClusterItemRendered(Java.Lang.Object p0, MarkerOptions p1) {
            var clusterItem = (p0 as ClusterItem);
            var color = clusterItem.IconColor;

            // The fill must be recoloured before GetMarkerIcon, because MarkerIcons draws the
            // shared background; for a cached item this has no visible effect.
            CircleBackground.Paint.Color = color.ToColor();

            BitmapDescriptor icon = null;

            if (!_icons.ContainsKey(clusterItem)) {
                icon = GetMarkerIcon(clusterItem.DataIndicesAtSamePoint);
                _icons.Add(clusterItem, icon);
            }
            else {
                icon = _icons[clusterItem];
            }

            p1.SetIcon(icon);
        }

        protected override void OnClusterItemRendered(Java.Lang.Object p0, Marker p1) {
		}

        protected override void OnBeforeClusterRendered(ICluster p0, MarkerOptions p1) {
			// The cluster colour is set before the base class draws the cluster icon with the same
			// shared background.
			CircleBackground.Paint.Color = ClusterBackground;
            base.OnBeforeClusterRendered(p0, p1);
        }

        protected override int GetColor(int clusterSize) {
			return (int)ClusterBackground;
        }

        public BitmapDescriptor GetMarkerIcon(int count) {
            string label;

            // Items alone at their point get an unlabelled circle.
            if (count > 1) {
                label = string.Empty + count;
            }
            else {
                label = string.Empty;
            }

            var icon = MarkerIcons.MakeIcon(label);
            // The icon is squared using its height for both sides; for example, a 60x48 icon
            // becomes 48x48.
            return BitmapDescriptorFactory.FromBitmap(Bitmap.CreateScaledBitmap(icon, icon.Height, icon.Height, false));
        }

        /// <summary>
        /// Because GetBucket returns the exact size, a cluster of 37 shows "37" rather than a
        /// rounded bucket value.
        /// </summary>
        protected override string GetClusterText(int bucket) {
			return bucket.ToString();
        }

        protected override int GetBucket(ICluster cluster) {
			return cluster.Size;
        }
    }
}
