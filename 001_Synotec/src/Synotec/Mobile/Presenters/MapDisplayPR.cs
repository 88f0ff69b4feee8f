/*
 * Shows one or more positions, or a geocoded address, as numbered pins on a map page, and offers a
 * car route from the device's last known position to a chosen pin. InitialiseModel reads the
 * positional navigation parameters into fields. InitialisePage checks a custom tile URL, then
 * builds the map with pins and a region that fits them. OnResume geocodes the address once and
 * replaces the pins with the first hit. The Route button, which the base nav bar maps to index 3,
 * checks that a destination and a position exist; the route request then runs on the background
 * worker and its result is drawn on the map.
 */
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Workers;
using Synotec.Mobile.UI;
using System.Linq;

namespace Synotec.Mobile.Presenters
{
    public class MapDisplayPR : PagePresenterBase<object, MapDisplayVPage>
    {
        /// <summary>
        /// Positions to pin. This is never null after InitialiseModel, and it is empty when the
        /// first parameter was an address string instead of a list.
        /// </summary>
        List<GeoPosition> _locations;
        string OverlayGeo { get; set; }
        bool _showUserLocation;
        /// <summary>
        /// Set once the geocode request has been issued, whether or not a result comes back, so
        /// later resumes don't search again.
        /// </summary>
        bool _geocodeAttempted;
        GeoMapType _mapType;
        string _mapTileSourceUrl;
        string _searchText;
        public MapDisplayPR()
        {
            Title = T.MapPointHint;
        }
        protected override void InitialiseModel(object[] parameters)
        {
            // Parameters by position: [0] a list of positions or an address string, [1] the title,
            // [2] the show-user-location flag, then optional [3] map type, [4] tile URL and [5]
            // overlay. The first three must be present or indexing throws.
            _locations = parameters[0] as List<GeoPosition> ?? new List<GeoPosition>();
            if (_locations.Count == 0)
                _searchText = parameters[0] as string; //geo-coded address.
            Title = parameters[1] as string;
            _showUserLocation = (bool)parameters[2];
            _mapType = GeoMapType.Standard;
            if (parameters.Length > 3)
                _mapType = (GeoMapType)parameters[3];

            if (AppConfig.Provider.GlobalAppMapsUrl.HasValue())
                _mapTileSourceUrl = AppConfig.Provider.GlobalAppMapsUrl;

            // An explicit URL in [4] overrides the global maps URL set just above.
            if (parameters.Length > 4)
                _mapTileSourceUrl = (string)parameters[4];

            // The tile URL is kept only for a Custom map that has a value, with single quotes
            // stripped. For example, a Standard map given a URL ends with an empty string.
            _mapTileSourceUrl = (_mapType == GeoMapType.Custom && _mapTileSourceUrl.HasValue()) ? _mapTileSourceUrl.Replace("'", "") : String.Empty;

            if (parameters.Length > 5)
                OverlayGeo = (string)parameters[5];
        }
        protected override void InitialisePage()
        {
            base.InitialisePage();
            var p = Page;
            
            // An invalid custom URL raises the critical error dialog and returns before the map is
            // set, so the page gets no pins or region.
            if (_mapType == GeoMapType.Custom)
            {
                var valid = GeoHelper.IsValidMapTileSourceUrl(_mapTileSourceUrl);
                if (!valid)
                {
                    ShowCriticalError(AppStrings.Current.CustomTileMalformedUrl, null);
                    HasCriticalError = true;
                    return;
                }
            }
            
            p.Map.Set(new VLayout<VMapAnnotation>(_locations.Count), type: _mapType, tileSourceUrl: _mapTileSourceUrl, isLocationEnabled: _showUserLocation, exceptionFn: GeoJsonErrorFn);
            var allActivePoints = _locations; // find a region containing all points:
            // The user's position joins the region only when it is known and neither coordinate is
            // exactly zero, so a 0,0 fix doesn't stretch the region.
            if (_showUserLocation && AppConfig.Geo.LastPosition != null && AppConfig.Geo.LastPosition.Latitude != 0 && AppConfig.Geo.LastPosition.Longitude != 0)
            {
                Page.Map.UserLocation.Latitude = AppConfig.Geo.LastPosition.Latitude;
                Page.Map.UserLocation.Longitude = AppConfig.Geo.LastPosition.Longitude;
                if (_showUserLocation) allActivePoints = _locations.Concat(new[] { AppConfig.Geo.LastPosition }).ToList();
            }

            Page.Map.OverlayGeo = OverlayGeo;
            // The lambda parameter p shadows the local page variable p from here on.
            // Each pin is numbered by its place in the list: its marker finds its own popup by that Index.
            Page.Map.Annotations.AddRange(_locations.Select((p, i) => { var annotation = p.ToVMapAnnotation(); annotation.Index = i; return annotation; }));
            // The region is computed from allActivePoints, which may include the user's position,
            // while pins are added only for _locations.
            Page.Map.Region = MappingUtils.CalculateRegion(allActivePoints, 2.0);
        }
        public override void OnResume()
        {
            // IsReady stays false while this method runs and is set back to true on every exit
            // path.
            IsReady = false;
            base.OnResume();
            if (!_searchText.HasValue() || _geocodeAttempted)
            {
                IsReady = true;
                return;
            }
            SetBusy(true, T.Searching);
            // With results, the callback replaces all pins with one selected pin at the first
            // result, titled with the search text. With no results, it shows an alert and falls
            // back to a region around a default GeoPoint.
            AppConfig.Geo.Geocode(Context, _searchText, (r) => {
                SetBusy(false, null);
                if (r != null && r.Count > 0)
                {
                    Page.Map.Annotations.Clear();
                    var ann = new VMapAnnotation() { Latitude = r[0].Latitude, Longitude = r[0].Longitude, BgColor = S.Color_RedBtnBg, Selected = true };
                    ann.Title.Text = _searchText;
                    Page.Map.Annotations.Add(ann);
                    Page.Map.Region = MappingUtils.CalculateRegion(r[0], 2.0);
                }
                else
                {
                    ShowAlert(T.FindAddressCoordsFail);
                    Page.Map.Region = MappingUtils.CalculateRegion(new GeoPoint(), 20000);
                }
                Page.Map.UpdateUI(true);
            });
            // Set right after the request is issued, before the callback has necessarily run.
            _geocodeAttempted = true;
            IsReady = true;
        }

        /// <summary>
        /// Passed to the map as its exceptionFn; the critical error dialog goes back when
        /// dismissed.
        /// </summary>
        void GeoJsonErrorFn(Exception e)
        {
            ShowCriticalError(String.Format(T.GeoJSONErrorMessage, e.Message), e);
        }
        protected override void SetNavBar()
        {
            base.SetNavBar();
            Page.NavBar.RightBtn1.Visible = true;
            Page.NavBar.RightBtn1.Text = T.Route;
            Page.NavBar.RightBtn1.ApplyDesignStyle(P.Config.NavStyle);
        }
        protected override void NavBtnTapped(int btnIndex)
        {
            // Index 3 is RightBtn1, the Route button made visible in SetNavBar.
            if (btnIndex != 3) return; // View Route Tapped
            if (!Page.Map.Annotations.Any() && Page.Map.Selected == null)
                return;

            // With several pins and no selection, the user must first pick a destination. With one
            // pin and no selection, that pin is used.
            if (Page.Map.Annotations.Count > 1 && Page.Map.Selected == null)
            {
                Page.Dialog.Title = T.SelectDestination;
                Page.Dialog.Message = T.PleaseSelectDestination;
                Page.Dialog.Option1 = T.Ok;
                Page.Dialog.Show();
                return;
            }

            if (AppConfig.Geo.LastPosition == null || AppConfig.Geo.LastPosition.Latitude == 0)
            {
                Page.Dialog.Title = T.GPSError;
                Page.Dialog.Message = T.LocationCouldNotBeFound;
                Page.Dialog.Option1 = T.Ok;
                Page.Dialog.Show();
                return;
            }

            SetBusy(true, T.FindingRoute);
            // Matches the pin that has the selection's exact coordinates. Without a selection the
            // predicate is always true, so the first pin is taken, the same pin routeTo uses
            // below.
            var selectedAnnotation = Page.Map.Annotations.FirstOrDefault(a => Page.Map.Selected != null ? ((a.Latitude == Page.Map.Selected?.Latitude) && (a.Longitude == Page.Map.Selected?.Longitude)) : true);
            // Both end points are built on the calling thread before the work is queued.
            var routeFrom = new GeoPoint(AppConfig.Geo.LastPosition.Latitude, AppConfig.Geo.LastPosition.Longitude);
            var routeTo = Page.Map.Selected != null ? new GeoPoint(Page.Map.Selected.Latitude, Page.Map.Selected.Longitude) : new GeoPoint(Page.Map.Annotations[0].Latitude, Page.Map.Annotations[0].Longitude);
            BgWorker.Queue(() =>
            {
                try
                {
                    // Busy is cleared as soon as the request returns, before the result is shown.
                    var response = WebServiceCaller.GetMapRoute(routeFrom, routeTo, MapRouteType.CarFastest);
                    SetBusy(false, null);
                    try
                    {
                        if (response.HasRoute)
                            Page.Map.ShowRoute(response.RouteWayPoints, response.Distance, title: selectedAnnotation?.Title?.Text);
                        else
                        {
                            Page.Dialog.Title = T.ErrorOccurred;
                            Page.Dialog.Message = T.CouldNotFindARoute;
                            Page.Dialog.Option1 = T.Ok;
                            Page.Dialog.Show();
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures while showing the route or the dialog are only logged, because
                        // busy was already cleared above.
                        AppConfig.Logger.Error(e);
                    }
                }
                catch (Exception e)
                {
                    // A failed request is logged and busy is cleared here, instead of reaching
                    // BgWorker.OnException, so no critical error dialog appears.
                    AppConfig.Logger.Error(e);
                    SetBusy(false, null);
                }
            });
        }
    }
}
