using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Android.Views;
using SyneLix;
using Synotec.Common;
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// A map of pins (Annotations) with the user's position, an optional GeoJSON overlay and
    /// routes, shown by the native MapLayout. The pin or point the user picks is Selected, with
    /// the pin's index in SelectedIndex (-1 for a bare point).
    /// </summary>
    public class VMapView : VVisualElement
    {
        private string _OverlayGeo;
        private GeoMapType _mapType;
        private string _tileUrl;
        private bool _showUserLocation;
        private string _pinColor;
        private Action<VMapView> _pointSelected;
        private Action<VMapView> _indexChanged;
        private Action<VMapView> _popupTapped;
        private Action<Exception> _geoJsonError;

        public VLayout<VMapAnnotation> Annotations { get; private set; } = new VLayout<VMapAnnotation>();

        /// <summary>
        /// The user's position; 0, 0 while unknown.
        /// </summary>
        public VMapAnnotation UserLocation { get; } = new VMapAnnotation();

        public GeoPoint Selected { get; private set; }

        public int SelectedIndex { get; private set; } = -1;

        /// <summary>
        /// The area the map shows after the next UpdateUI; null leaves the camera on the pins.
        /// </summary>
        public MapRegion Region { get; set; }

        /// <summary>
        /// GeoJSON drawn over the map.
        /// </summary>
        public string OverlayGeo
        {
            get => _OverlayGeo;
            set => AssignAndSet(ref _OverlayGeo, value);
        }

        /// <summary>
        /// Set once the user moves the map, so reloads leave the view where the user put it.
        /// </summary>
        public bool UserHasInteracted { get; set; }

        /// <summary>
        /// Map for picking a point: a long press selects it and calls handleSelect.
        /// </summary>
        public VMapView Set(VLayout<VMapAnnotation> annotations, GeoMapType mapType = GeoMapType.Standard, string customTileUrl = null,
            bool useUserLocation = false, Action<VMapView> handleSelect = null, Action<Exception> handleException = null)
        {
            return Configure(annotations, mapType, customTileUrl, useUserLocation, null, handleSelect, null, null, handleException);
        }

        /// <summary>
        /// Map showing places.
        /// </summary>
        public VMapView Set(VLayout<VMapAnnotation> annotations, GeoMapType type = GeoMapType.Standard, string tileSourceUrl = null,
            bool isLocationEnabled = false, Action<Exception> exceptionFn = null)
        {
            return Configure(annotations, type, tileSourceUrl, isLocationEnabled, null, null, null, null, exceptionFn);
        }

        /// <summary>
        /// Map of data rows: tapping a pin reports its index through onIndexChanged, tapping its
        /// popup calls popupTapAction. Pins take pinColor.
        /// </summary>
        public VMapView Set(VLayout<VMapAnnotation> annotations, string pinColor = null, bool showUserLocation = false,
            GeoMapType mapType = GeoMapType.Standard, string mapTileSourceUrl = null, Action<VMapView> onIndexChanged = null,
            Action<VMapView> popupTapAction = null, Action<Exception> geoJsonErrorAction = null, bool usePopupText = false)
        {
            // Pins show their title and subtitle in the popup whether or not usePopupText asks
            // for it: MapLayout builds the popup from them.
            return Configure(annotations, mapType, mapTileSourceUrl, showUserLocation, pinColor, null, onIndexChanged, popupTapAction, geoJsonErrorAction);
        }

        private VMapView Configure(VLayout<VMapAnnotation> annotations, GeoMapType mapType, string tileUrl, bool showUserLocation, string pinColor,
            Action<VMapView> pointSelected, Action<VMapView> indexChanged, Action<VMapView> popupTapped, Action<Exception> geoJsonError)
        {
            Annotations = annotations ?? new VLayout<VMapAnnotation>();
            _mapType = mapType;
            _tileUrl = tileUrl;
            _showUserLocation = showUserLocation;
            _pinColor = pinColor;
            _pointSelected = pointSelected;
            _indexChanged = indexChanged;
            _popupTapped = popupTapped;
            _geoJsonError = geoJsonError;
            return this;
        }

        /// <summary>
        /// Shows the route from the user to the destination (named by title) with its distance
        /// in metres; MapLayout's route panel shows the distance and a button to navigate there.
        /// </summary>
        public void ShowRoute(List<GeoPoint> routeWayPoints, int distance, string title = null)
        {
            QueueNativeCall(new object[] { routeWayPoints, distance });
        }

        /// <summary>
        /// Pushes changed properties, then the pins, the user's position and the region to the
        /// map. MapLayout moves its camera at once, animated or not.
        /// </summary>
        public override bool UpdateUI(bool animated = false)
        {
            if (!base.UpdateUI())
                return false;
            QueueNativeCall(new object[] { animated }, nameof(RefreshMap));
            return true;
        }

        private void RefreshMap(MapLayout map)
        {
            map.UserLocation = _showUserLocation ? UserLocation : null;
            map.UpdateAnnotations(Annotations);
            if (Region != null)
                map.MoveCameraForRegion(Region);
        }

        public override View ToNative()
        {
            var map = new MapLayout(GetContext());
            Attach(map);
            return map;
        }

        public override void Attach(View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            if (!(element is MapLayout map))
                return;
            map.MapType = _mapType;
            map.ClusterColor = _pinColor;
            map.UserLocation = _showUserLocation ? UserLocation : null;
            map.OverlayGeo = OverlayGeo;
            if (_mapType == GeoMapType.Custom)
                map.SetCustomTilesUrl(_tileUrl);
            map.LongPressed += HandleLongPressed;
            map.PopupTapped += HandlePopupTapped;
            map.MarkerSelected = HandleMarkerSelected;
            map.UserInteracted = HandleUserInteracted;
            map.OnGeoJsonError = HandleGeoJsonError;
            map.InitMapFragment();
            UpdateUI();
        }

        public override void OnDetachNative()
        {
            if (NativeView is MapLayout map)
            {
                map.LongPressed -= HandleLongPressed;
                map.PopupTapped -= HandlePopupTapped;
                map.MarkerSelected = null;
                map.UserInteracted = null;
                map.OnGeoJsonError = null;
            }
            base.OnDetachNative();
        }

        public override bool SetNativeProperty([CallerMemberName] string propertyName = "")
        {
            if (base.SetNativeProperty(propertyName))
                return true;
            if (!(NativeView is MapLayout map))
                return false;
            if (propertyName == nameof(OverlayGeo))
            {
                map.UpdateGeoJson(OverlayGeo);
                return true;
            }
            return false;
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            if (base.InvokeNative(parameters, methodName))
                return true;
            if (!(NativeView is MapLayout map))
                return false;
            switch (methodName)
            {
                case nameof(RefreshMap):
                    RefreshMap(map);
                    return true;
                case nameof(ShowRoute):
                    map.ShowRoute(parameters[0] as List<GeoPoint>, (int)parameters[1]);
                    return true;
            }
            return false;
        }

        private void HandleLongPressed(object sender, GeoPoint point)
        {
            Selected = point;
            SelectedIndex = -1;
            RecordUIEvent(point?.ToString());
            ScheduleInput(() => _pointSelected?.Invoke(this));
        }

        private void HandleMarkerSelected(object sender, GeoPoint point, int index)
        {
            Selected = point;
            SelectedIndex = index;
            foreach (var annotation in Annotations)
                annotation.Selected = annotation.Index == index;
            RecordUIEvent(index);
            ScheduleInput(() => _indexChanged?.Invoke(this));
        }

        private void HandlePopupTapped(object sender, GeoPoint point)
        {
            RecordUIEvent(point?.ToString());
            ScheduleInput(() => _popupTapped?.Invoke(this));
        }

        private void HandleUserInteracted()
        {
            UserHasInteracted = true;
        }

        private void HandleGeoJsonError(Exception e)
        {
            _geoJsonError?.Invoke(e);
        }
    }
}
