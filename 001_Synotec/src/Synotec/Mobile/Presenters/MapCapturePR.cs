/*
 * Lets the user view and set map positions for one or more geo-point form widgets. The page is
 * built from a widget list and a starting index; the map shows one annotation for each widget that
 * has a position, tagged with that widget's list index so the arrow buttons can step between them.
 * A long press writes the pressed point into the current widget, saves the form screen and redraws
 * the annotations. The Route button asks a web service, on a background worker, for a car route
 * from the last known device position to the current widget. Once a route has been shown, every
 * later move to another widget requests a route again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Common.Utils;
using Synotec.Mobile.Workers;
using Synotec.Mobile.Pages;

namespace Synotec.Mobile.Presenters
{
    public class MapCapturePR : PagePresenterBase<object, MapCaptureVPage>
    {
        GeoMapType _mapType;
        /// <summary>
        /// Set after the first successful route and not cleared in this class; while true,
        /// MoveToCurrentWidget requests a fresh route for each widget moved to.
        /// </summary>
        bool ShouldReroute = false;

        List<GeoPointWidgetPR> GeoWidgets { get; set; }
        /// <summary>
        /// Index into GeoWidgets used by CurrentWidget; the arrow handlers keep it between 0 and
        /// Count - 1.
        /// </summary>
        int CurrentWidgetIndex { get; set; }
        string CustomTileUrl { get; set; }
        string OverlayGeo { get; set; }

        public MapCapturePR()
        {
            Title = VirtualUI.T.MapLocation;
        }

        GeoPointWidgetPR CurrentWidget => GeoWidgets[CurrentWidgetIndex];

        protected override void InitialiseModel(object[] parameters)
        {
            // Parameter layout: [0] widget list, [1] starting index, [2] map type, [3] custom tile
            // URL, [4] overlay geometry string.
            GeoWidgets = parameters[0] as List<GeoPointWidgetPR>;
            CurrentWidgetIndex = (int)parameters[1];
            OverlayGeo = (string)parameters[4];
            CustomTileUrl = (string)parameters[3];
            // Single quotes are stripped from the tile URL, and a null or empty value becomes an
            // empty string.
            CustomTileUrl = SharedUtils.HasValue(CustomTileUrl) ? CustomTileUrl.Replace("'", string.Empty) : string.Empty;

            _mapType = GeoMapType.Standard;

            // The map type stays Standard unless a third parameter is present.
            if (parameters.Length > 2)
            {
                _mapType = (GeoMapType)parameters[2];
            }

            // Plural title when more than one widget is being placed.
            Title = GeoWidgets.Count > 1 ? VirtualUI.T.MapLocations : VirtualUI.T.MapLocation;
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            var p = Page;

            // A custom map needs a valid tile URL; otherwise the error is shown and the map is
            // never set up.
            if (_mapType == GeoMapType.Custom && !GeoHelper.IsValidMapTileSourceUrl(CustomTileUrl))
            {
                ShowCriticalError(AppStrings.Current.CustomTileMalformedUrl);
                HasCriticalError = true;
                return;
            }

            p.Map.Set(
                new VLayout<VMapAnnotation>(GeoWidgets.Count),
                mapType: _mapType,
                customTileUrl: CustomTileUrl,
                useUserLocation: true,
                handleSelect: HandleLongPress,
                handleException: (e) => GeoJsonErrorFn(e)
            );

            // A latitude or longitude of exactly 0 is treated as no fix, so only a real last
            // position is copied into the map's user location.
            if (AppConfig.Geo.LastPosition != null && AppConfig.Geo.LastPosition.Latitude != 0 && AppConfig.Geo.LastPosition.Longitude != 0)
            {
                Page.Map.UserLocation.Latitude = AppConfig.Geo.LastPosition.Latitude;
                Page.Map.UserLocation.Longitude = AppConfig.Geo.LastPosition.Longitude;
            }

            Page.Map.OverlayGeo = OverlayGeo;

            // Centres on the user with at least a 10 km region; without a location it uses a 20000
            // km region around a default point.
            if (Page.Map.UserLocation.Latitude != 0 && Page.Map.UserLocation.Longitude != 0)
            {
                Page.Map.Region = MappingUtils.CalculateRegion(Page.Map.UserLocation, minRegionKms: 10);
            }
            else
            {
                Page.Map.Region = MappingUtils.CalculateRegion(new GeoPoint(), minRegionKms: 20000); //to show the whole map
            }

            SetMapAnnotations();

            // Zooms to the current widget only when some widget already has a position;
            // MoveToCurrentWidget leaves the region alone if the current one has none.
            if (Page.Map.Annotations.Count >= 1)
            {
                MoveToCurrentWidget();
            }
        }


        protected override bool CanShowForceSync => false;

        protected override void SetNavBar()
        {
            base.SetNavBar();

            // Route is offered only while the current widget has a position, since that is the
            // route's destination.
            Page.NavBar.LeftBtn1.Set(VirtualUI.T.Route, tapped: () => HandleRoute(), visibleFn: (v) => CurrentWidget.Position != null);

            // With a single widget there is nothing to step through, so no arrow buttons are set.
            if (GeoWidgets.Count < 2) return;

            Page.NavBar.RightBtn0.Set(icon: SystemIcon.ArrowLeft.ToString(), visibleFn: (v) => CurrentWidgetIndex > 0, tapped: () =>
            {
                // The tap handlers repeat the visibility bounds check before changing the index.
                if (CurrentWidgetIndex <= 0) return;
                CurrentWidgetIndex--;
                MoveToCurrentWidget();
            });

            Page.NavBar.RightBtn1.Set(icon: SystemIcon.ArrowRight.ToString(), visibleFn: (v) => CurrentWidgetIndex < GeoWidgets.Count - 1, tapped: () =>
            {
                if (CurrentWidgetIndex >= GeoWidgets.Count - 1) return;
                CurrentWidgetIndex++;
                MoveToCurrentWidget();
            });
        }

        protected override void InitialiseNavBar()
        {
            base.InitialiseNavBar();

            Page.NavBar.Title.Set(
                textFn: v => Title + " - " + CurrentWidget?.GetTitle().TrimEnd('*').Trim()
            );
        }

        public override void OnResume()
        {
            // IsReady is false while the base resume runs and is set again only after the hint
            // message is queued.
            IsReady = false;
            base.OnResume();

            ShowInfoMessage(VirtualUI.T.MapPointHint, 3000);

            IsReady = true;
        }

        void GeoJsonErrorFn(Exception e)
        {
            ShowCriticalError(string.Format(VirtualUI.T.GeoJSONErrorMessage, e.Message), e);
        }

        /// <summary>
        /// Rebuilt from scratch each time; widgets without a position are skipped, so an
        /// annotation's place in the list can differ from its widget index. For widgets [A without
        /// position, B, C] the annotations carry Index 1 and 2.
        /// </summary>
        void SetMapAnnotations()
        {
            Page.Map.Annotations.Clear();

            foreach (var geoWidget in GeoWidgets.Where(g => g.Position != null))
            {
                var mapAnnotation = geoWidget.Position.ToVMapAnnotation();
                mapAnnotation.Index = GeoWidgets.IndexOf(geoWidget);
                mapAnnotation.Title.Text = geoWidget.GetTitle();

                Page.Map.Annotations.Add(mapAnnotation);
            }
            
            Page.Map.UpdateUI(animated:true);
        }

        void HandleLongPress(VMapView vmap)
        {
            // The point comes from the map's selected location; accuracy is fixed because the user
            // placed it by hand.
            var position = new GeoPosition
            {
                Latitude = vmap.Selected.Latitude,
                Longitude = vmap.Selected.Longitude,
                Accuracy = 5, // this is manually selected point, so high confidence
            };

            // The position is stored as the widget's data string and the screen's answers are
            // saved at once.
            CurrentWidget.SetBinaryData(position.ToDataString());
            CurrentWidget.Parent.SaveAnswersForCurrentScreen(false);

            Page.Map.Region = null; //To force recalculation

            SetMapAnnotations();

            Page.UpdateUI(false);
        }

        void HandleRoute()
        {
            // `&&` binds tighter than `||`: this returns when there are no annotations and nothing
            // selected, or whenever the current widget has no position.
            if (!Page.Map.Annotations.Any() && Page.Map.Selected == null || CurrentWidget.Position == null) return;

            // A route needs a device fix; a missing position or a zero coordinate shows a dialog
            // instead.
            if (AppConfig.Geo.LastPosition == null || AppConfig.Geo.LastPosition.Latitude == 0 || AppConfig.Geo.LastPosition.Longitude == 0)
            {
                Page.Dialog.Title = VirtualUI.T.GPSError;
                Page.Dialog.Message = VirtualUI.T.LocationCouldNotBeFound;
                Page.Dialog.Option1 = VirtualUI.T.Ok;
                Page.Dialog.Show();

                return;
            }

            SetBusy(true, VirtualUI.T.FindingRoute);

            // Both endpoints are captured before queueing, so the background job uses the
            // positions as they were when Route was tapped.
            var routeFrom = new GeoPoint(AppConfig.Geo.LastPosition.Latitude, AppConfig.Geo.LastPosition.Longitude);
            var routeTo = new GeoPoint(CurrentWidget.Position.Latitude, CurrentWidget.Position.Longitude);

            BgWorker.Queue(() =>
            {
                try
                {
                    // Busy is cleared as soon as the service call returns; the outer catch clears
                    // it if the call throws, while the inner catch only logs display errors
                    // because busy is already off.
                    var data = WebServiceCaller.GetMapRoute(routeFrom, routeTo, MapRouteType.CarFastest);
                    SetBusy(false);

                    try
                    {
                        if (data.HasRoute)
                        {
                            Page.Map.ShowRoute(data.RouteWayPoints, data.Distance, CurrentWidget?.GetTitle()?.TrimEnd('*').Trim());
                            ShouldReroute = true;
                        }
                        else
                        {
                            Page.Dialog.Title = VirtualUI.T.ErrorOccurred;
                            Page.Dialog.Message = VirtualUI.T.CouldNotFindARoute;
                            Page.Dialog.Option1 = VirtualUI.T.Ok;
                            Page.Dialog.Show();
                        }
                    }
                    catch (Exception e)
                    {
                        AppConfig.Logger.Error(e, null, false, nameof(HandleRoute));
                    }
                }
                catch (Exception e)
                {
                    AppConfig.Logger.Error(e, null, false, nameof(HandleRoute));
                    SetBusy(false);
                }
            });
        }

        void MoveToCurrentWidget()
        {
            // Looks up the annotation by its stored widget Index, not by its position in the
            // annotation list.
            var annotation = Page.Map.Annotations.FirstOrDefault(v => v.Index == CurrentWidgetIndex);
            if (annotation != null)
            {
                Page.Map.Region = MappingUtils.CalculateRegion(annotation, minRegionKms: 3);
            }

            // Once a route has been shown, moving to another widget requests a new route to it.
            if (ShouldReroute)
            {
                HandleRoute();
            }
            
            Page.UpdateUI(false);
        }

        public override void Dispose()
        {   
            // Clears the list object received as parameter [0], so any other holder of that same
            // list sees it empty.
            GeoWidgets?.Clear();
            GeoWidgets = null;

            base.Dispose();
        }
    }
}
