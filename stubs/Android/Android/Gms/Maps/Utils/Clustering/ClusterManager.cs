// Part of the stand-in for the Android platform API: the Google Maps utility library (no registry serves its .NET bindings here).
using System.Collections;
using Android.Content;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Clustering.Algorithm;
using Android.Gms.Maps.Utils.Clustering.View;
using Android.Runtime;

namespace Android.Gms.Maps.Utils.Clustering
{
    /// <summary>
    /// Keeps the items, groups them with its algorithm each time the camera stops (it is the map's camera idle
    /// listener) and has its renderer show the result; marker and info window taps on items reach its listeners.
    /// </summary>
    public class ClusterManager : Java.Lang.Object, GoogleMap.IOnCameraIdleListener
    {
        readonly GoogleMap map;
        IAlgorithm algorithm;
        IClusterRenderer renderer;
        IOnClusterItemClickListener itemClickListener;
        IOnClusterItemInfoWindowClickListener itemInfoWindowClickListener;

        public ClusterManager(Context context, GoogleMap map)
        {
            this.map = map;
            algorithm = new NonHierarchicalViewBasedAlgorithm(map.Width, map.Height);
            renderer = new DefaultClusterRenderer(context, map, this);
            map.MarkerClickHandler = OnMarkerClick;
            map.InfoWindowClickHandler = OnInfoWindowClick;
        }

        public IClusterRenderer Renderer
        {
            get => renderer;
            set
            {
                if (value == renderer)
                    return;
                renderer?.OnRemove();
                renderer = value;
                Cluster();
            }
        }

        public bool AddItems(ICollection items)
        {
            algorithm.AddItems(items);
            return true;
        }

        public void ClearItems()
        {
            algorithm.ClearItems();
        }

        /// <summary>Uses another algorithm, with the items of the current one, and clusters again.</summary>
        public void SetAlgorithm(IAlgorithm algorithm)
        {
            if (algorithm == null)
                return;
            algorithm.AddItems(this.algorithm.Items);
            this.algorithm = algorithm;
            Cluster();
        }

        public void SetOnClusterItemClickListener(IOnClusterItemClickListener listener) => itemClickListener = listener;

        public void SetOnClusterItemInfoWindowClickListener(IOnClusterItemInfoWindowClickListener listener) => itemInfoWindowClickListener = listener;

        public void OnCameraIdle()
        {
            Cluster();
        }

        /// <summary>Groups the items for the current camera and shows the groups.</summary>
        public void Cluster()
        {
            var camera = map.CameraPosition;
            algorithm.OnCameraChange(camera);
            renderer?.OnClustersChanged(algorithm.GetClusters(camera.Zoom));
        }

        bool OnMarkerClick(Marker marker)
        {
            var item = (renderer as DefaultClusterRenderer)?.GetClusterItem(marker);
            return item != null && itemClickListener != null && itemClickListener.OnClusterItemClick(item);
        }

        void OnInfoWindowClick(Marker marker)
        {
            var item = (renderer as DefaultClusterRenderer)?.GetClusterItem(marker);
            if (item != null)
                itemInfoWindowClickListener?.OnClusterItemInfoWindowClick(item);
        }

        public interface IOnClusterItemClickListener : IJavaObject
        {
            bool OnClusterItemClick(Java.Lang.Object item);
        }

        public interface IOnClusterItemInfoWindowClickListener : IJavaObject
        {
            void OnClusterItemInfoWindowClick(Java.Lang.Object item);
        }
    }
}
