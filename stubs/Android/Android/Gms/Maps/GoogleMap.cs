// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using System;
using System.Collections.Generic;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Android.StandIn;

namespace Android.Gms.Maps
{
    /// <summary>
    /// A map with no tiles drawn: it keeps its camera, markers, polylines and overlays, and tells its listeners as a
    /// device does (camera moves are applied at once; the move and idle callbacks follow on the main thread). Taps
    /// come only from the host, through <see cref="Click"/>, <see cref="LongClick"/>, <see cref="ClickMarker"/> and
    /// <see cref="ClickInfoWindow"/>; <see cref="Current"/> is the map last handed to the app.
    /// </summary>
    public sealed class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeNone = 0;
        public const int MapTypeNormal = 1;
        public const int MapTypeSatellite = 2;
        public const int MapTypeTerrain = 3;
        public const int MapTypeHybrid = 4;

        static GoogleMap current;

        readonly List<Marker> markers = new List<Marker>();
        readonly List<Polyline> polylines = new List<Polyline>();
        readonly List<TileOverlay> tileOverlays = new List<TileOverlay>();
        CameraPosition camera = new CameraPosition(new LatLng(0, 0), (float)WebMercator.MinZoom, 0, 0);
        IOnCameraMoveListener cameraMoveListener;
        IOnCameraIdleListener cameraIdleListener;
        IOnMapClickListener mapClickListener;
        IOnMapLongClickListener mapLongClickListener;
        IInfoWindowAdapter infoWindowAdapter;

        internal GoogleMap(GoogleMapOptions options, int width, int height, float density)
        {
            Width = width;
            Height = height;
            Density = density;
            MapType = options.MapType;
            UiSettings = new UiSettings { CompassEnabled = options.CompassEnabled, ZoomControlsEnabled = options.ZoomControlsEnabled };
        }

        /// <summary>Host hook: the map most recently handed to the app (GetMapAsync).</summary>
        public static GoogleMap Current
        {
            get => current;
            internal set => current = value;
        }

        /// <summary>Host hook: the activity whose map fragment holds this map.</summary>
        public Android.App.Activity Activity { get; internal set; }

        /// <summary>Size of the map view in pixels.</summary>
        internal int Width { get; }

        internal int Height { get; }

        internal float Density { get; }

        /// <summary>The marker-click handler the clustering utility installs (true: handled).</summary>
        internal Func<Marker, bool> MarkerClickHandler { get; set; }

        /// <summary>The info-window-click handler the clustering utility installs.</summary>
        internal Action<Marker> InfoWindowClickHandler { get; set; }

        internal Marker InfoWindowMarker { get; private set; }

        /// <summary>A copy of the current camera position (changing it moves nothing until MoveCamera).</summary>
        public CameraPosition CameraPosition => new CameraPosition(camera.Target, camera.Zoom, camera.Tilt, camera.Bearing);

        public Projection Projection => new Projection(camera, Width, Height, Density);

        public UiSettings UiSettings { get; }

        public bool MyLocationEnabled { get; set; }

        public int MapType { get; set; }

        /// <summary>Host hook: the markers on the map.</summary>
        public IReadOnlyList<Marker> Markers => markers.ToArray();

        /// <summary>Host hook: the lines drawn on the map.</summary>
        public IReadOnlyList<Polyline> Polylines => polylines.ToArray();

        /// <summary>Host hook: the view the info window adapter made for the open info window (null: none, or the default one with the marker's title and snippet).</summary>
        public Android.Views.View InfoWindow { get; private set; }

        public void MoveCamera(CameraUpdate update)
        {
            camera = update.Apply(this);
            MainThread.Post(() =>
            {
                cameraMoveListener?.OnCameraMove();
                cameraIdleListener?.OnCameraIdle();
            });
        }

        public void SetOnCameraMoveListener(IOnCameraMoveListener listener) => cameraMoveListener = listener;

        public void SetOnCameraIdleListener(IOnCameraIdleListener listener) => cameraIdleListener = listener;

        public void SetOnMapClickListener(IOnMapClickListener listener) => mapClickListener = listener;

        public void SetOnMapLongClickListener(IOnMapLongClickListener listener) => mapLongClickListener = listener;

        public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => infoWindowAdapter = adapter;

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, options);
            markers.Add(marker);
            return marker;
        }

        public Polyline AddPolyline(PolylineOptions options)
        {
            var polyline = new Polyline(this, options);
            polylines.Add(polyline);
            return polyline;
        }

        public TileOverlay AddTileOverlay(TileOverlayOptions options)
        {
            var overlay = new TileOverlay(options);
            tileOverlays.Add(overlay);
            return overlay;
        }

        /// <summary>Host hook: a tap on the map away from markers (closes the open info window first).</summary>
        public void Click(LatLng point)
        {
            ShowInfoWindow(null);
            mapClickListener?.OnMapClick(point);
        }

        /// <summary>Host hook: a long press on the map.</summary>
        public void LongClick(LatLng point)
        {
            mapLongClickListener?.OnMapLongClick(point);
        }

        /// <summary>Host hook: a tap on a marker. Unless a listener handles it, the camera centres on it and its info window opens.</summary>
        public void ClickMarker(Marker marker)
        {
            if (marker == null || marker.IsRemoved)
                return;
            if (MarkerClickHandler?.Invoke(marker) == true)
                return;
            MoveCamera(CameraUpdateFactory.NewLatLng(marker.Position));
            marker.ShowInfoWindow();
        }

        /// <summary>Host hook: a tap on the open info window.</summary>
        public void ClickInfoWindow()
        {
            var marker = InfoWindowMarker;
            if (marker != null)
                InfoWindowClickHandler?.Invoke(marker);
        }

        internal void ShowInfoWindow(Marker marker)
        {
            InfoWindowMarker = null;
            InfoWindow = null;
            if (marker == null)
                return;
            var view = infoWindowAdapter?.GetInfoWindow(marker) ?? infoWindowAdapter?.GetInfoContents(marker);
            if (view == null && marker.Title == null)
                return;
            InfoWindowMarker = marker;
            InfoWindow = view;
        }

        internal void RemoveMarker(Marker marker) => markers.Remove(marker);

        internal void RemovePolyline(Polyline polyline) => polylines.Remove(polyline);

        public interface IOnCameraMoveListener : IJavaObject
        {
            void OnCameraMove();
        }

        public interface IOnCameraIdleListener : IJavaObject
        {
            void OnCameraIdle();
        }

        public interface IOnMapClickListener : IJavaObject
        {
            void OnMapClick(LatLng point);
        }

        public interface IOnMapLongClickListener : IJavaObject
        {
            void OnMapLongClick(LatLng point);
        }

        public interface IInfoWindowAdapter : IJavaObject
        {
            Android.Views.View GetInfoContents(Marker marker);

            Android.Views.View GetInfoWindow(Marker marker);
        }
    }
}
