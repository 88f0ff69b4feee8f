/*
 * A marker item for the map clustering library. It stores a GeoPoint, which Position converts to a
 * new LatLng on every read, along with the index, colour, title and snippet that
 * CustomClusterRenderer puts on its marker.
 */
using System;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Clustering;
using Android.Runtime;
using Java.Interop;
using Synotec.Common;

namespace SyneLix {
    public class ClusterItem : Java.Lang.Object,IClusterItem {
        public ClusterItem() {
			Point = new GeoPoint(0, 0);
		}

        public ClusterItem(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) {
            Point = new GeoPoint(0, 0);
        }

        public ClusterItem(double lat, double lng) {
            Point = new GeoPoint(lat, lng);
            DataIndicesAtSamePoint = 0;
        }

        public GeoPoint Point { get; set; }

        public int DataIndex { get; set; }

		public string IconColor { get; set; }

        /// <summary>
        /// Set by CustomClusterRenderer to the number of items in the same cluster at this exact
        /// point; values above 1 become the icon label.
        /// </summary>
        public int DataIndicesAtSamePoint { get; set; }

        public LatLng Position {
            get {
                return new LatLng(Point.Latitude, Point.Longitude);
            }
        }

        public string Snippet { get; set; }

        public string Title { get; set; }

        public void IncreaseMarkerCountAtPoint() {
            this.DataIndicesAtSamePoint++;
        }
    }
}
