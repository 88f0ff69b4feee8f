/*
 * Android view that hosts a Google map fragment and adds marker clustering, a GeoJSON overlay,
 * optional custom tiles and a route line with a routing panel. InitMapFragment finds or adds the
 * map fragment and requests the map asynchronously. OnMapReady first checks location permission
 * when UserLocation is set, then calls MapReady, which sets the map type, builds the cluster
 * manager and renderer, wires the listeners, replays camera requests stored before the map
 * existed, places the annotations and builds the routing panel. SetCameraPosition and
 * MoveCameraForPoints store their target in _initialMapCenter or _initialRegion while _map is
 * null, and MapReady applies it later. Map gestures come back to callers through PopupTapped,
 * LongPressed, MarkerSelected and UserInteracted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Clustering;
using Android.Gms.Maps.Utils.Clustering.Algorithm;
using Android.Gms.Maps.Utils.Clustering.View;
using Android.Content;
using Android.Util;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Gms.Maps.Utils.Data.GeoJson;
using Java.Interop;
using Org.Json;
using Synotec.Common.Utils;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.UI;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Mobile.Models;
using ServiceStack;
using ServiceStack.Text;

namespace SyneLix;

/// <summary>
/// MapLayout for Android. Easy to work with layout that wraps google map with clustering renderer
/// from https://developers.google.com/maps/documentation/android-sdk/utility/marker-clustering
/// </summary>
[Register("SyneLix.UI.MapLayout")]
public class MapLayout : FrameLayout, IOnMapReadyCallback, IOnMapsSdkInitializedCallback, ClusterManager.IOnClusterItemClickListener, ClusterManager.IOnClusterItemInfoWindowClickListener, GoogleMap.IOnCameraMoveListener, GoogleMap.IInfoWindowAdapter, GoogleMap.IOnMapClickListener, GoogleMap.IOnMapLongClickListener
{
    #region Props

    /// <summary>
    /// Null until MapReady runs and set to null again in Dispose; most methods return early while
    /// it is null.
    /// </summary>
    GoogleMap _map;
    MapFragment _mapFragment;
    ClusterManager _clusterManager;
    /// <summary>
    /// Items currently handed to the cluster manager; DisposeClusterItems disposes and empties them
    /// before each rebuild.
    /// </summary>
    List<ClusterItem> _clusters;
    /// <summary>
    /// Refreshed on every camera move and reapplied in MapReady, so a map that is set up again
    /// resumes at the last viewed position.
    /// </summary>
    CameraPosition _lastCameraPosition;
    /// <summary>
    /// Item whose info window was opened by a tap; OnMapClick uses it to hide that window.
    /// </summary>
    ClusterItem _lastClusterItem;
    VMapAnnotation _lastAnnotation;
    LinearLayout _routingInfo;
    List<GeoPoint> _locations;
    /// <summary>
    /// Points kept by MoveCameraForPoints while the map was not ready; MapReady replays them and
    /// the replay clears this field.
    /// </summary>
    List<ClusterItem> _initialRegion;
    /// <summary>
    /// Center kept by SetCameraPosition while the map was not ready; applied and cleared in
    /// MapReady.
    /// </summary>
    GeoPoint _initialMapCenter;
    Polyline _routeLine;
    PressedAlphaButton _navButton;
    /// <summary>
    /// Built by ShowRoute from the last waypoint and opened by Navigate.
    /// </summary>
    string _destinationUri;
    /// <summary>
    /// Kept so PlaceGeoOverlay can tell whether a layer is already shown.
    /// </summary>
    GeoJsonLayer _layer;
    /// <summary>
    /// Hex color for cluster bubbles, read once in MapReady and replaced by red when null; a value
    /// set afterwards does not reach the existing renderer.
    /// </summary>
    string _clusterColor;
    string _overlayGeo;

    public PressedAlphaButton NavigateBtn { get; set; }
    public string ClusterColor
    {
        get => _clusterColor;
        set => _clusterColor = value;
    }
    public string OverlayGeo
    {
        get => _overlayGeo;
        set => _overlayGeo = value;
    }

    /// <summary>
    /// Read only in MapReady: Hybrid and Satellite map to their Google types, and any other value
    /// gives the normal map.
    /// </summary>
    public GeoMapType MapType { get; set; }

    /// <summary>
    /// User's current location 
    /// </summary>
    public VMapAnnotation UserLocation { get; set; }


    /// <summary>
    /// Available markers/locations data
    /// </summary>
    protected List<VMapAnnotation> Annotations { get; set; }

    public event EventHandler<GeoPoint> PopupTapped;
    public event EventHandler<GeoPoint> LongPressed;
    /// <summary>
    /// Receives this layout, the tapped marker's position and the annotation index stored on its
    /// cluster item.
    /// </summary>
    public Action<object, GeoPoint, int> MarkerSelected;
    public Action UserInteracted;
    /// <summary>
    /// Receives any exception thrown while parsing or styling the GeoJSON overlay.
    /// </summary>
    public Action<Exception> OnGeoJsonError;

    #endregion

    #region Lifecycle

    public MapLayout(Context context) : base(context) { }
    public MapLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    public MapLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
    public MapLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
    protected MapLayout(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

    /// <summary>
    /// Returns without doing anything when no current activity exists. A fragment already tagged
    /// "map" is reused, so calling this again does not add a second map. A new fragment is added
    /// into the container with this view's Id, so the layout needs an id. GetMapAsync later calls
    /// OnMapReady on this instance.
    /// </summary>
    public void InitMapFragment()
    {
        var activity = DroidUtils.CurrentActivity;
        if (activity == null) return;

        // Asks for the latest renderer and passes this as the callback; OnMapsSdkInitialized below
        // does nothing with it.
        MapsInitializer.Initialize(Android.App.Application.Context, MapsInitializer.Renderer.Latest, this);

        _mapFragment = activity.FragmentManager.FindFragmentByTag("map") as MapFragment;
        if (_mapFragment == null)
        {
            var mapOptions = new GoogleMapOptions()
                .InvokeMapType(GoogleMap.MapTypeNormal)
                .InvokeZoomControlsEnabled(true)
                .InvokeCompassEnabled(true);

            var fragTx = activity.FragmentManager.BeginTransaction();
            _mapFragment = MapFragment.NewInstance(mapOptions);
            fragTx.Add(Id, _mapFragment, "map");
            fragTx.Commit();
        }

        _mapFragment.GetMapAsync(this);
    }
    #endregion

    #region Setup
    /// <summary>
    /// Rebuilds all markers from Annotations. It is a no-op until MapReady has set _map, and
    /// MapReady calls it again, so annotations given earlier still appear.
    /// </summary>
    private void PlaceAnnotations()
    {
        if (_map == null) return;
        DisposeClusterItems();

        if (Annotations.IsNullOrEmpty())
        {
            var pos = _map.CameraPosition;
            // With no annotations the camera is nudged by tiny zoom and bearing amounts. The
            // cluster manager is the camera-idle listener, so it re-renders after this move and
            // the markers removed above disappear.
            _map.MoveCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(pos.Target, pos.Zoom + 0.001f, pos.Tilt, pos.Bearing + 0.01f)));
            return;
        }

        try
        {
            _clusters = new List<ClusterItem>();

            foreach (VMapAnnotation annotation in Annotations)
            {
                // An annotation with latitude or longitude exactly 0 is skipped. A point on the
                // equator (latitude 0) is dropped as well.
                if (annotation != null && annotation.Latitude != 0 && annotation.Longitude != 0)
                {
                    var cl = new ClusterItem(annotation.Latitude, annotation.Longitude) 
                    {
                        IconColor = annotation.BgColor,
                        DataIndex = annotation.Index,
                        Snippet = annotation.Subtitle.Text,
                        Title = annotation.Title.Text,
                    };
                    _clusters.Add(cl);
                }
            }
            // When no annotation has usable coordinates, the camera is left where it is.
            if (_clusters.Count == 0) return;

            _clusterManager.AddItems(_clusters);
            // Two or more points fit the camera to their bounds. One point only centers the camera
            // on it at the current zoom.
            if (_clusters.Count > 1)
            {
                MoveCameraForPoints(_clusters);
            }
            else
            {
                // In case there is only one point, set the camera to that point and zoom level
                _map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(_clusters[0].Point.Latitude, _clusters[0].Point.Longitude), _map.CameraPosition.Zoom));
            }
        }
        catch (Exception ex)
        {
            // Failures while building items are logged and not rethrown, so markers added before
            // the failure stay.
            AppConfig.Logger.Debug("PlaceAnnotations", ex.ToLogString());
        }
    }

    /// <summary>
    /// Adds the GeoJSON in OverlayGeo as a styled layer. It returns early when there is no GeoJSON,
    /// no map yet, or a layer already on the map, so a new string passed while a layer is shown
    /// does not replace that layer.
    /// </summary>
    private void PlaceGeoOverlay()
    {
        try
        {
            if (OverlayGeo.IsNullOrEmpty() || _map == null)
            {
                return;
            }

            if (_layer != null && _layer.IsLayerOnMap)
            {
                return;
            }

            // Then create the layer.
            _layer = new GeoJsonLayer(_map, new JSONObject(OverlayGeo));

            // Add features from the layer
            AddFeaturesToMap(_layer);

            _layer.AddLayerToMap();
        }
        catch (Exception e)
        {
            // JSON parse errors, bad colors and bad numbers from styling all end here. With no
            // handler attached they are dropped silently.
            OnGeoJsonError?.Invoke(e);
        }
    }

    /// <summary>
    /// Converts a hex color string like #429e05 to the Android.Graphics.COlor with the opacity
    /// </summary>
    /// <param name="hex">Hex string</param>
    /// <param name="opacityString">Opacity 0-1</param>
    /// <returns></returns>
    Android.Graphics.Color GetColor(string hex, string opacityString = "1")
    {
        // Parsed with the invariant culture, so "0.5" reads the same on every device locale. Text
        // that cannot be parsed counts as fully opaque.
        var tryOpacity = double.TryParse(opacityString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double opacity);
        opacity = tryOpacity ? opacity : 1;
        // Truncates toward zero: an opacity of 0.5 gives 127.5, which becomes 127.
        var alpha = (int)(opacity * 255);
        // Throws on a malformed hex string; PlaceGeoOverlay catches it and passes it to
        // OnGeoJsonError.
        Android.Graphics.Color c = Android.Graphics.Color.ParseColor(hex);
        return Android.Graphics.Color.Argb(alpha, c.R, c.G, c.B);
    }

    /// <summary>
    /// Styles each feature from its own properties. Polygons read stroke-width, stroke,
    /// stroke-opacity, fill and fill-opacity, lines read stroke-width, stroke and stroke-opacity,
    /// and points read marker-color. A property that is missing keeps the style's default.
    /// </summary>
    private void AddFeaturesToMap(GeoJsonLayer layer)
    {
        foreach (GeoJsonFeature feature in layer.Features.ToEnumerable())
        {
            if (feature.Geometry is GeoJsonPolygon)
            {
                GeoJsonPolygonStyle polygonStyle = new GeoJsonPolygonStyle();
                // The width is read as a double in the invariant culture and then rounded to an
                // int: "2.7" gives 3, and "2.5" gives 2 because a midpoint rounds to the even
                // value.
                if (feature.HasProperty("stroke-width")) polygonStyle.SetPolygonStrokeWidth(Convert.ToInt32(Convert.ToDouble(feature.GetProperty("stroke-width"), System.Globalization.CultureInfo.InvariantCulture)));
                if (feature.HasProperty("stroke")) polygonStyle.StrokeColor = (int)GetColor(feature.GetProperty("stroke"), feature.HasProperty("stroke-opacity") ? feature.GetProperty("stroke-opacity") : "1");
                if (feature.HasProperty("fill")) polygonStyle.FillColor = (int)GetColor(feature.GetProperty("fill"), feature.HasProperty("fill-opacity") ? feature.GetProperty("fill-opacity") : "1");
                feature.PolygonStyle = polygonStyle;
            }
            if (feature.Geometry is GeoJsonLineString)
            {
                GeoJsonLineStringStyle lineStyle = new GeoJsonLineStringStyle();
                // Same width parsing and rounding as for polygons.
                if (feature.HasProperty("stroke-width")) lineStyle.SetPolygonStrokeWidth(Convert.ToInt32(Convert.ToDouble(feature.GetProperty("stroke-width"), System.Globalization.CultureInfo.InvariantCulture)));
                if (feature.HasProperty("stroke")) lineStyle.Color = (int)GetColor(feature.GetProperty("stroke"), feature.HasProperty("stroke-opacity") ? feature.GetProperty("stroke-opacity") : "1");
                feature.LineStringStyle = lineStyle;
            }
            if (feature.Geometry is GeoJsonPoint)
            {
                GeoJsonPointStyle pointStyle = new GeoJsonPointStyle();
                // marker-color is parsed without any opacity property.
                if (feature.HasProperty("marker-color")) pointStyle.SetPolygonFillColor((int)Android.Graphics.Color.ParseColor(feature.GetProperty("marker-color")));
                feature.PointStyle = pointStyle;
            }
        }
    }

    /// <summary>
    /// Does nothing before MapReady has created the cluster manager. The manager is emptied before
    /// the items are disposed, and the selection is cleared because it may point at one of the
    /// disposed items.
    /// </summary>
    private void DisposeClusterItems()
    {
        if (_clusterManager == null) return;
        _clusterManager.ClearItems();
        if (_clusters != null)
        {
            foreach (var item in _clusters)
            {
                item.Dispose();
            }
            _clusters.Clear();
        }

        _lastClusterItem = null;
    }

    /// <summary>
    /// Fits the camera to the bounds of the given points. When the map is not ready, the points are
    /// stored and MapReady replays them.
    /// </summary>
    private void MoveCameraForPoints(List<ClusterItem> latLngPoints)
    {
        if (_map == null)
        {
            _initialRegion = latLngPoints;
            return;
        }

        var paddingOnMap = true;
        // A missing projection, or a visible region whose far corners share a latitude, means the
        // map has no laid-out size yet. The padding-only NewLatLngBounds overload needs that size,
        // so it cannot be used here.
        if (_map.Projection == null ||
            _map.Projection.VisibleRegion.FarLeft.Latitude == _map.Projection.VisibleRegion.FarRight.Latitude)
        {
            /*This conditon is true if map view is null(not initialized) 
             * or map is non-visible 
             * or when layout is not called! 
             **/
            paddingOnMap = false;
        }

        var boundsBuilder = new LatLngBounds.Builder();
        foreach (var point in latLngPoints)
        {
            boundsBuilder.Include(point.Position);
        }

        var bounds = boundsBuilder.Build();
        var padding = DroidUtils.Dps(20); // offset from edges of the map in pixels
        var cameraUpdate = CameraUpdateFactory.NewLatLngBounds(bounds, padding);

        if (!paddingOnMap)
        {
            // Without a layout, the device screen size converted by Dps stands in for the map
            // size. The height is reduced by 40 dp and the padding is 30 dp.
            cameraUpdate = CameraUpdateFactory.NewLatLngBounds(
               bounds,
               DroidUtils.Dps(AppConfig.DeviceInfo.ScreenWidth), DroidUtils.Dps(AppConfig.DeviceInfo.ScreenHeight) - DroidUtils.Dps(40),
               DroidUtils.Dps(30));
        }

        // The builder is not needed once Build has produced the bounds.
        boundsBuilder.Dispose();

        try
        {
            // An IllegalStateException from the map is logged, and the camera stays where it was.
            _map.MoveCamera(cameraUpdate);
        }
        catch (Java.Lang.IllegalStateException ex)
        {
            AppConfig.Logger.Error("Caught Illegal State Exception, Android Maps location not enabled", ex);
        }

        // Cleared after any attempt, so a stored region is applied at most once.
        _initialRegion = null;
    }

    /// <summary>
    /// Set-up for a ready map. It runs the steps in a fixed order: overlay, map type, clustering
    /// and listeners, camera replay, markers, then the routing panel.
    /// </summary>
    void MapReady(bool showUserLocation, GoogleMap googleMap)
    {
        _map = googleMap;
        if (_map == null) return;

        // The overlay is added before the cluster manager exists, so it goes on the map before any
        // marker.
        PlaceGeoOverlay();

        _map.MyLocationEnabled = showUserLocation;
        if (MapType == GeoMapType.Hybrid)
        {
            _map.MapType = GoogleMap.MapTypeHybrid;
        }
        else if (MapType == GeoMapType.Satellite)
        {
            _map.MapType = GoogleMap.MapTypeSatellite;
        }
        else
            _map.MapType = GoogleMap.MapTypeNormal;

        // Point the map's listeners at the listeners implemented by the cluster manager.
        _clusterManager = new(Context, _map);
        var renderer = new CustomClusterRenderer(Context, _map, _clusterManager);
        renderer.ClusterBackground = DroidUtils.ToColor(ClusterColor ?? "#FF0000");
        _clusterManager.Renderer = renderer;
        renderer.SetAnimation(false);

        DisplayMetrics displayMetrics = Resources.DisplayMetrics;
        // Clusters only the items inside a view of the display's pixel size.
        _clusterManager.SetAlgorithm(new NonHierarchicalViewBasedAlgorithm(displayMetrics.WidthPixels, displayMetrics.HeightPixels));

        _clusterManager.SetOnClusterItemClickListener(this);
        _clusterManager.SetOnClusterItemInfoWindowClickListener(this);
        _map.SetOnCameraMoveListener(this);
        // Camera moves go to this class and camera-idle events go to the cluster manager, which
        // then re-clusters for the new view.
        _map.SetOnCameraIdleListener(_clusterManager);
        _map.SetOnMapClickListener(this);
        _map.SetOnMapLongClickListener(this);
        _map.SetInfoWindowAdapter(this);
        // This turns off the compass that the fragment options enabled.
        _map.UiSettings.CompassEnabled = false;


        // The replays run in order, each overriding the one before: stored region, then stored
        // center, then last camera position. PlaceAnnotations below moves the camera again when
        // any annotation has usable coordinates.
        if (_initialRegion != null)
        {
            MoveCameraForPoints(_initialRegion);
        }

        if (_initialMapCenter != null)
        {
            SetCameraPosition(_initialMapCenter);
        }

        if (_lastCameraPosition != null)
        {
            _map.MoveCamera(CameraUpdateFactory.NewCameraPosition(_lastCameraPosition));
        }

        PlaceAnnotations();


        // The routing panel starts hidden, and only ShowRoute makes it visible.
        _routingInfo = Android.Views.LayoutInflater.From(Context).Inflate(Resource.Layout.routing_info_view, null) as LinearLayout;
        using (var lparamsRouting = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent))
        {
            _routingInfo.LayoutParameters = lparamsRouting;
        }
        _routingInfo.Visibility = ViewStates.Gone;

        using (var tvrouteLabel = _routingInfo.FindViewById<FendavexTextView>(Resource.Id.tvRouteLabel))
        {
            tvrouteLabel.Text = AppStrings.Current.Distance;
        }

        var corners = new CornerRadius(AppConfig.Styles.CornersRadiusSize, false, false, false, true);
        using (var dcontent = new RadiusDrawable(
            (int)DroidUtils.ToColor("#eeeeee"),
            corners,
            DroidUtils.ToColor("#cccccc"),
            DroidUtils.Dps(1)))
        {
            _routingInfo.Background = dcontent;
        }

        using (var imgInfo = _routingInfo.FindViewById<ImageView>(Resource.Id.imgInfo))
        using (var bmp = DroidImageLoader.GetIconImage(Synotec.Common.ServiceModel.Screens.SystemIcon.Info))
        {
            imgInfo.SetImageDrawable(bmp);
        }

        // Attribution text is appended below the panel's inflated content.
        using (var attribution = new FendavexTextView(Context))
        {
            attribution.Text = MappingUtils.OSMDirectionsAttribution;
            attribution.SetBackgroundColor(Color.Transparent);
            attribution.TextSize = AppConfig.Styles.FontSize_S - 2;
            attribution.SetTextColor(Color.Gray);
            attribution.SetTypeface(null, TypefaceStyle.Italic);
            _routingInfo.AddView(attribution);
        }

        // A tile URL has to be set through SetCustomTilesUrl before this runs; a URL set later is
        // only used the next time MapReady runs.
        if (CustomTileProvider.MapTileUrl.HasValue())
        {
            RenderCustomTiles();
        }

        // The panel is added as a child of this layout, so it sits above the map fragment.
        AddView(_routingInfo);
    }

    /// <summary>
    /// The map type is set to none so no base map is drawn under the custom tiles; this overrides
    /// the type chosen from MapType.
    /// </summary>
    void RenderCustomTiles()
    {
        // First, remove the competitive maps overlays
        _map.MapType = GoogleMap.MapTypeNone;
        var tileProvider = new CustomTileProvider();
        var tileOverlayOptions = new TileOverlayOptions().InvokeTileProvider(tileProvider);
        // Make tile overlay visible.
        tileOverlayOptions.Visible(true);
        _map.AddTileOverlay(tileOverlayOptions);
    }


    /// <summary>
    /// When UserLocation is null, set-up runs at once without the my-location layer. Otherwise it
    /// waits for the permission request and shows the layer only if permission is granted. Set-up
    /// runs in both cases.
    /// </summary>
    public void OnMapReady(GoogleMap googleMap)
    {
        var showUserLocation = UserLocation != null;
        if (!showUserLocation)
        {
            MapReady(false, googleMap);
            return;
        }

        // Ensure we have location & request if we don't have it. 
        DroidUtils.EnsurePermissionsAsync(Context as Android.App.Activity, Abstraction.Geo.LocationPerms, success =>
        {
            if (success)
            {
                MapReady(showUserLocation, googleMap);
            }
            else MapReady(false, googleMap);
        });
    }

    #endregion

    #region Callbacks
    /// <summary>
    /// Returning null here lets GetInfoWindow supply the whole window when it returns a view.
    /// </summary>
    public Android.Views.View GetInfoContents(Marker marker)
    {
        return null;
    }

    /// <summary>
    /// Builds the popup for a marker and returns null when the marker has neither title nor
    /// snippet. Marker.Tag is cast to int and matched against annotation Index. If no annotation
    /// matches or it has no popup, only the bordered empty layout is returned.
    /// </summary>
    public Android.Views.View GetInfoWindow(Marker marker)
    {
        if (marker.Snippet == null && marker.Title == null)
            return null;

        var layout = new LinearLayout(Context);
        {
            layout.SetPadding(DroidUtils.Dps(10), DroidUtils.Dps(6), DroidUtils.Dps(6), DroidUtils.Dps(6));

            using (var idle = new RadiusDrawable((int)Color.White,
                CornerRadius.All(10),
                Color.DarkGray,
                1))
            using (var drawable = new StateListDrawable())
            {
                // An empty state set means the idle drawable applies in every state.
                drawable.AddState([], idle);
                layout.Background = drawable;
                var marketInfo = Annotations.FirstOrDefault(a => a.Index == (int)marker.Tag);

                if (marketInfo == null || !marketInfo.HasPopup())
                {
                    return layout;
                }

                using (var content = new LinearLayout(Context))
                {
                    content.Orientation = Orientation.Vertical;
                    using (var title = new FendavexTextView(Context))
                    {
                        title.SetTextSize(ComplexUnitType.Sp, marketInfo.Title.FontSize);
                        title.SetTextColor(Utils.DroidUtils.ToColor(marketInfo.Title.FontColor));
                        title.ApplyFontStyle(marketInfo.Title.FontStyle);
                        title.Text = marketInfo.Title.Text;
                        content.AddView(title);
                    }

                    using (var subtitle = new FendavexTextView(Context))
                    {
                        subtitle.SetTextSize(ComplexUnitType.Sp, marketInfo.Subtitle.FontSize);
                        subtitle.SetTextColor(marketInfo.Subtitle.FontColor.ToColor());
                        subtitle.ApplyFontStyle(marketInfo.Subtitle.FontStyle);
                        subtitle.Text = marketInfo.Subtitle.Text;
                        content.AddView(subtitle);
                    }
                    layout.AddView(content);
                }

                // The annotation's icon, when present, is added to the right of the title and
                // subtitle.
                if (marketInfo.Icon == null) return layout;

                using (var icon = marketInfo.Icon.ToNative())
                {
                    layout.AddView(icon);
                }
                return layout;
            }
        }
    }

    /// <summary>
    /// Fires when the user clicks empty space on the map.
    /// </summary>
    /// <param name="point"></param>
    public void OnMapClick(LatLng point)
    {
        // Only acts after a cluster item tap. It hides that item's info window and forgets the
        // selection.
        if (_lastClusterItem == null) return;
        var marker = (_clusterManager.Renderer as CustomClusterRenderer).GetMarker(_lastClusterItem);
        marker?.HideInfoWindow();
        _lastClusterItem = null;
        _lastAnnotation = null;
    }

    /// <summary>
    /// Fires when the user clicks empty space for a few seconds
    /// </summary>
    /// <param name="point"></param>
    public void OnMapLongClick(LatLng point)
    {
        // Reports where the long press happened.
        LongPressed?.Invoke(this, new GeoPoint(point.Latitude, point.Longitude));
    }

    /// <summary>
    /// Records the tapped item and its annotation, then raises MarkerSelected. It centers the
    /// camera on the marker, keeping zoom, tilt and bearing, and opens its info window. Returning
    /// true consumes the tap, so the map's default marker handling does not run as well.
    /// </summary>
    public bool OnClusterItemClick(Java.Lang.Object mk)
    {
        var ci = mk as ClusterItem;
        var marker = (_clusterManager.Renderer as CustomClusterRenderer).GetMarker(mk);
        var dataIndex = ci.DataIndex;
        _lastAnnotation = Annotations.FirstOrDefault(a => a.Index.Equals(ci.DataIndex));

        _lastClusterItem = ci;

        var geoPoint = new GeoPoint(marker.Position.Latitude, marker.Position.Longitude);
        MarkerSelected?.Invoke(this, geoPoint, dataIndex);

        var camerUpdate = CameraUpdateFactory.NewCameraPosition(new CameraPosition(
            new LatLng(geoPoint.Latitude, geoPoint.Longitude),
            _map.CameraPosition.Zoom,
            _map.CameraPosition.Tilt,
            _map.CameraPosition.Bearing));

        _map.MoveCamera(camerUpdate);
        marker.ShowInfoWindow();
        return true;
    }

    public void SetCameraPosition(GeoPoint point)
    {
        // While the map is not ready the point is stored for MapReady. Passing null also stores
        // null, which cancels a pending center.
        if (_map == null || point == null)
        {
            _initialMapCenter = point;
            return;
        }

        var camerUpdate = CameraUpdateFactory.NewCameraPosition(new CameraPosition(
            new LatLng(point.Latitude, point.Longitude),
            _map.CameraPosition.Zoom,
            _map.CameraPosition.Tilt,
            _map.CameraPosition.Bearing));
        _map.MoveCamera(camerUpdate);
        _initialMapCenter = null;
    }

    /// <summary>
    /// A null URL is stored as an empty string, which turns custom tiles off. The setting is static
    /// on CustomTileProvider and is read only when MapReady runs.
    /// </summary>
    public void SetCustomTilesUrl(string url)
    {
        if (url.IsNullOrEmpty())
        {
            CustomTileProvider.SetCustomTilesUrl(string.Empty);
            return;
        }

        CustomTileProvider.SetCustomTilesUrl(url);
    }

    /// <summary>
    /// Updates marker annotations
    /// </summary>
    /// <param name="annotations"></param>
    public void UpdateAnnotations(VLayout<VMapAnnotation> annotations)
    {
        // Copies the items into a new list, so clearing it in Dispose leaves the caller's
        // collection untouched.
        Annotations = new List<VMapAnnotation>(annotations);
        PlaceAnnotations();
    }

    /// <summary>
    /// Stores the GeoJSON so MapReady can add it if the map is not ready yet; otherwise
    /// PlaceGeoOverlay adds it now.
    /// </summary>
    public void UpdateGeoJson(string geoJson)
    {
        OverlayGeo = geoJson;
        PlaceGeoOverlay();
    }

    public void ShowRoute(List<GeoPoint> routeWayPoints, int distance)
    {
        // Any previous route line is removed first, even when the method then returns early for an
        // empty list or a map that is not ready.
        if (_routeLine != null) _routeLine.Remove();
        if (_mapFragment == null || _map == null || routeWayPoints?.Count == 0) return;

        var lineOptions = new PolylineOptions();
        lineOptions.InvokeColor((int)Color.Blue);
        lineOptions.InvokeWidth(DroidUtils.Dps(5));

        foreach (var point in routeWayPoints)
        {
            lineOptions.Add(new LatLng(point.Latitude, point.Longitude));
        }

        _routeLine = _map.AddPolyline(lineOptions);

        var routepoints = new List<ClusterItem>();
        for (var i = 0; i < routeWayPoints.Count; i++)
        {
            routepoints.Add(new ClusterItem(routeWayPoints[i].Latitude, routeWayPoints[i].Longitude));
        }
        // Wraps the waypoints as cluster items so the camera can be fitted to the whole route.
        MoveCameraForPoints(routepoints);

        using (var infoDistText = _routingInfo.FindViewById<FendavexTextView>(Resource.Id.tvDistanceVal))
        {
            infoDistText.Text = MappingUtils.DistanceForDisplay(distance, AppConfig.Provider.MeasurementType);
        }

        // The destination is the last waypoint, with coordinates formatted by
        // SharedUtils.FormatCulture so the decimal separator stays the same.
        _destinationUri = $"http://maps.google.com/maps?daddr={routeWayPoints.Last().Latitude.ToString(SharedUtils.FormatCulture)},{routeWayPoints.Last().Longitude.ToString(SharedUtils.FormatCulture)}";

        var navButton = _navButton = _routingInfo.FindViewById<PressedAlphaButton>(Resource.Id.ctrlNavigate);
        {
            navButton.Text = AppStrings.Current.Navigate;
            navButton.SetTextColor(Color.White);
            navButton.Background = new RadiusDrawable((int)DroidUtils.ToColor(AppConfig.Styles.Color_DefaultBtnBg), AppConfig.Styles.CornersAll, 0);
            navButton.Visibility = ViewStates.Visible;
            // The handler is removed again in Dispose through _navButton; one from an earlier route
            // is taken off first, so a tap navigates once.
            navButton.Click -= NavigateClicked;
            navButton.Click += NavigateClicked;
        }

        _routingInfo.Visibility = ViewStates.Visible;
        _routingInfo.BringToFront();
    }
    /// <summary>
    /// Kept as a named method so Dispose can detach the same handler it attached.
    /// </summary>
    void NavigateClicked(object sender, EventArgs e)
    {
        Navigate();
    }

    void Navigate()
    {
        // Opens the stored destination with an intent aimed at the Google Maps app's activity
        // class.
        var mapWithDirections = new Intent(Intent.ActionView, Android.Net.Uri.Parse(_destinationUri));
        mapWithDirections.SetClassName("com.google.android.apps.maps", "com.google.android.maps.MapsActivity");
        Context.StartActivity(mapWithDirections);
    }
    public void MoveCameraForRegion(MapRegion region)
    {
        // Does nothing unless all three points are set. The bounds come from the two corners, and
        // the center only widens them if it lies outside the corners.
        if (region == null || region.TopLeft == null || region.Center == null || region.BottomRight == null) return;

        List<ClusterItem> regionPoints = [
        new ClusterItem(region.TopLeft.Latitude, region.TopLeft.Longitude),
        new ClusterItem(region.Center.Latitude, region.Center.Longitude),
        new ClusterItem(region.BottomRight.Latitude, region.BottomRight.Longitude),
        ];
        MoveCameraForPoints(regionPoints);
    }

    /// <summary>
    /// Detaches the navigate handler, empties the annotations and drops the map reference; later
    /// calls guarded on _map then return early.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (Annotations != null)
                Annotations.Clear();

            if (_navButton != null)
            {
                _navButton.Click -= NavigateClicked;
                _navButton = null;
            }

            Annotations = null;
            _map = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Notifies UserInteracted, stores the position for MapReady to restore, and passes the current
    /// zoom to the renderer.
    /// </summary>
    public void OnCameraMove()
    {
        UserInteracted?.Invoke();
        _lastCameraPosition = _map.CameraPosition;
        (_clusterManager.Renderer as CustomClusterRenderer).SetZoom(_map.CameraPosition.Zoom);
    }

    /// <summary>
    /// Makes the item the current selection, so a later map tap hides its window, and raises
    /// PopupTapped with the item's point.
    /// </summary>
    public void OnClusterItemInfoWindowClick(Java.Lang.Object item)
    {
        var ci = item as ClusterItem;
        _lastClusterItem = ci;
        PopupTapped?.Invoke(this, ci.Point);
    }

    /// <summary>
    /// Required by IOnMapsSdkInitializedCallback; the renderer chosen in InitMapFragment needs no
    /// further handling.
    /// </summary>
    public void OnMapsSdkInitialized(MapsInitializer.Renderer p0)
    {
    }
    #endregion
}
