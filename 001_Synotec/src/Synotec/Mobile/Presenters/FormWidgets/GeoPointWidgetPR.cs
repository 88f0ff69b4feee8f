/*
 * Captures a geographic point answer from a GPS fix or a map capture screen, and can add a
 * reverse-geocoded address for an existing point. The answer is held in Position and Address. Both
 * are parsed from the model's answer text at construction and again whenever SetBinaryData
 * receives a data string; every change rebuilds the display text and reports the answer through
 * HandleAnswerChangedOnBgWorker. GPS capture and reverse geocoding run through callbacks: the tap
 * handler sets IsWaitingForData and a busy message, and the callback clears both. Form element
 * attributes such as accuracy, kind and mapTileSourceUrl tune capture and map display.
 */
#region using

using System;
using System.Collections.Generic;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using Java.Interop;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using View = Android.Views.View;
#endregion

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class GeoPointWidgetPR : BinaryWidgetPR<GeoPointVWidget>
    {
        /// <summary>
        /// Built only by SetDisplayText. Whether it is empty decides CanClear, and CanClear in turn
        /// decides which buttons show.
        /// </summary>
        private string _locationDisplayText;

        #region 1. Properties

        public bool MapsEnabled { get; set; }

        public GeoPosition Position { get; set; }

        public GeoAddress Address { get; set; }

        protected override WidgetDisplayType DisplayType
        {
            // An appearance hint containing "list", for example "list maps", switches the widget
            // to the horizontal layout.
            get { return (Model?.AppearanceHint != null && Model.AppearanceHint.Contains("list")) ? WidgetDisplayType.Horizontal : base.DisplayType; }
        }

        protected override bool CanClear
        {
            // Clear is offered only while some location or address text is showing and the field
            // is editable.
            get { return (!Model.IsReadOnly && _locationDisplayText.HasValue()); }
        }

        private int Accuracy
        {
            get
            {
                // When the attribute is missing, the default of 10 is used. When it is present but
                // not an integer, TryParse writes 0 into result, so the accuracy becomes 0 rather
                // than 10.
                var result = 10;

                if (Model.FormElement.Attributes.ContainsKey("accuracy"))
                    int.TryParse(Model.FormElement.Attributes["accuracy"], out result);

                return result;
            }
        }

        private string OverlayGeo => Model.FormElement.GetAttributeValue("overlayGeo");
        /// <summary>
        /// Only whether the attribute has a value, as judged by HasValue, is checked; the text
        /// itself is not interpreted.
        /// </summary>
        private bool AddressEnabled => Model.FormElement.Attributes.ContainsKey("addressEnabled") && Model.FormElement.Attributes["addressEnabled"].HasValue();
        private bool HideAddress => Model.FormElement.Attributes.ContainsKey("hideAddress") && Model.FormElement.Attributes["hideAddress"].HasValue();

        private GeoMapType MapType
        {
            get
            {
                if (Model.FormElement.Attributes.ContainsKey("kind"))
                {
                    var kindValue = Model.FormElement.Attributes["kind"];
                    // The kind must name a GeoMapType member exactly, for example "Custom". Any
                    // other non-empty value makes Enum.Parse throw ArgumentException.
                    if (kindValue.HasValue()) return (GeoMapType)Enum.Parse(typeof(GeoMapType), kindValue);
                }
                return GeoMapType.Standard;
            }
        }

        private string MapTileSourceUrl
        {
            get
            {
                // A tile source is used only for Custom maps. It falls back to the app-wide maps
                // URL when the form gives none.
                if (MapType != GeoMapType.Custom) return null;

                var url = Model.FormElement.GetAttributeValue("mapTileSourceUrl");

                url = url.HasValue() ? url : AppConfig.Provider.GlobalAppMapsUrl;

                return url;
            }
        }

        #endregion

        #region 2. Init

        public GeoPointWidgetPR(FormEntryPrompt model, FormPR parent)
            : base(model, parent)
        {
            // A geo point carries no binary file, so there is no binary name, and the widget
            // starts out not waiting for data.
            _binaryName = null;
            IsWaitingForData = false;

            // Both values come from the same stored answer text, so a saved answer restores the
            // point and its address together.
            Position = GeoUtils.ToGeoPosition(Model.AnswerText);
            Address = GeoUtils.ToGeoAddress(Model.AnswerText);

            SetDisplayText();

            // Map capture also needs an internet connection, checked once here, and device map
            // support. Otherwise MapsEnabled keeps its default of false.
            if (Model.AppearanceHint != null && Model.AppearanceHint.Contains("maps"))
                MapsEnabled = VirtualUI.D.HasInternetConn(Parent.Context) && AppConfig.Geo.HasMaps;
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            // The GPS and map buttons appear only while nothing is shown, so they disappear as
            // soon as a location is captured.
            VView.GPSBtn.Set(size: ButtonSize, tapped: GPSTapped, visibleFn: v => !CanClear && !Model.IsReadOnly, enabledFn: v => !Model.IsReadOnly);
            VView.MapBtn.Set(size: ButtonSize, tapped: MapTapped, visibleFn: v => MapsEnabled && !CanClear && !Model.IsReadOnly, enabledFn: v => !Model.IsReadOnly);

            VView.LocationDisplay.Set(textFn: v => _locationDisplayText, visibleFn: v => !string.IsNullOrEmpty(_locationDisplayText), tapped: LocationDisplayTapped);
            // The address lookup is offered only after a position exists and before any address is
            // held.
            VView.AddressBtn.Set(tapped: AddressTapped, visibleFn: v => AddressEnabled && Position != null && Address == null && !Model.IsReadOnly, enabledFn: v => !Model.IsReadOnly);
        }

        #endregion

        #region 6. Display Methods

        private void SetDisplayText()
        {
            // The position text comes first, with the address appended after a blank line when
            // addresses are enabled and not hidden.
            _locationDisplayText = Position?.GetDisplayText(VirtualUI.D.IsWide, VirtualUI.P.MeasurementType, false) ?? string.Empty;
            if (AddressEnabled && !HideAddress && Address != null)
                _locationDisplayText += $"\n\n{ Address.GetDisplayText(VirtualUI.D.IsWide) }";
        }


        #endregion

        #region 8.  Events

        private void LocationDisplayTapped()
        {
            // When maps are enabled, tapping the text opens the editable capture map instead of
            // the read-only display.
            if (MapsEnabled)
            {
                MapTapped();
                return;
            }

            if (Position == null) return;

            // The question's title and help text label the marker on the display map.
            Position.Title = VView.TitleText.Text;
            Position.Subtitle = VView.HelpText.Text;

            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.MapDisplay, new List<GeoPosition> { Position }, VView.TitleText.Text, false, MapType, MapTileSourceUrl, MappingUtils.EvaluateOverlayGeo(OverlayGeo, Model.EvalFormula)));
        }

        private void MapTapped()
        {
            // Collects the unbroken run of geo point widgets around this one, so the capture map
            // can edit them all. For example, with widgets [Text, GeoA, GeoB(this), GeoC, Text]:
            // currPos is 2, bottomIdx 1 and topIdx 3, giving [GeoA, GeoB, GeoC] with selectedIdx
            // 1.
            var posWidgets = new List<GeoPointWidgetPR>();

            var currPos = Parent.CurrentWidgets.IndexOf(this);
            var bottomIdx = currPos;

            if (currPos > 0)
            {
                // Walks backwards and stops at the first widget that is not a geo point.
                for (int i = currPos - 1; i >= 0; i--)
                {
                    if (!(Parent.CurrentWidgets[i] is GeoPointWidgetPR))
                        break;
                    bottomIdx = i;
                }
            }

            var topIdx = currPos;
            if (currPos < Parent.CurrentWidgets.Count - 1)
            {
                for (int i = currPos + 1; i < Parent.CurrentWidgets.Count; i++)
                {
                    if (!(Parent.CurrentWidgets[i] is GeoPointWidgetPR))
                        break;
                    topIdx = i;
                }
            }

            for (int i = bottomIdx; i <= topIdx; i++)
            {
                posWidgets.Add((GeoPointWidgetPR)Parent.CurrentWidgets[i]);
            }

            var selectedIdx = posWidgets.IndexOf(this);

            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.MapCapture, posWidgets, selectedIdx, MapType, MapTileSourceUrl, MappingUtils.EvaluateOverlayGeo(OverlayGeo, Model.EvalFormula)));
        }

        private void GPSTapped()
        {
            if (!AppConfig.Geo.HasGPS)
            {
                Parent.ShowAlert(VirtualUI.T.EnableGPS);
                return;
            }

            IsWaitingForData = true;
            Parent.SetBusy(true, VirtualUI.T.CapturingGPS);
            // The fix, or null when none is obtained, arrives in HandleLocationCaptured.
            AppConfig.Geo.CaptureLocation(HandleLocationCaptured, 30, Accuracy, true, true, false);
        }

        private void HandleLocationCaptured(GeoPosition position)
        {
            // Without a parent, the result is dropped and no state changes.
            if (Parent == null) return;

            IsWaitingForData = false;

            if (position == null)
            {
                // A failed capture still passes null through SetBinaryData, so Position and
                // Address are reparsed from null and the change is reported before the error is
                // shown.
                SetBinaryData(null);
                Parent.SetBusy(false, string.Empty);
                Parent.ShowAlert(VirtualUI.T.GPSError);
                return;
            }

            // The fix is serialised to a data string and parsed back by SetBinaryData, following
            // the same path as a stored answer.
            var dataString = position.ToDataString();
            SetBinaryData(dataString);
            Parent.SetBusy(false, string.Empty);
        }

        private void HandleReverseGeocode(GeoAddress result)
        {
            if (Parent == null) return;

            // The busy state is cleared before the result is examined, so failure and success both
            // end it.
            Parent.SetBusy(false, string.Empty);
            IsWaitingForData = false;

            if (result == null)
            {
                // A failed lookup clears only the address and keeps the captured position.
                SetAddressData(null);
                Parent.ShowAlert(VirtualUI.T.FindAddressFail);
                return;
            }

            SetAddressData(result);
        }

        private void AddressTapped()
        {
            if (Position == null) return;

            IsWaitingForData = true;
            Parent.SetBusy(true, VirtualUI.T.FindingAddress);
            AppConfig.Geo.ReverseGeocode(Parent.Context, Position, HandleReverseGeocode);
        }

        private void SetAddressData(GeoAddress result)
        {
            IsWaitingForData = false;
            // Only Address is replaced; Position stays as it was.
            Address = result;
            SetDisplayText();
            HandleAnswerChangedOnBgWorker();
        }

        #endregion

        #region 12. General Methods

        public override void ClearAnswer()
        {
            // Both values are cleared and the text is rebuilt before the base call, so CanClear
            // turns false and the capture buttons return.
            Position = null;
            Address = null;
            SetDisplayText();
            base.ClearAnswer();
        }

        public override IAnswerData GetAnswer()
        {
            // With no position there is no answer, even if an address remains.
            if (Position == null) return null;
            return new GeoPointData(Position, Address);
        }

        public override void SetBinaryData(string result)
        {
            IsWaitingForData = false;

            Position = GeoUtils.ToGeoPosition(result);
            // The address is reparsed from the new string instead of being kept, so it holds only
            // what that string carries.
            Address = GeoUtils.ToGeoAddress(result);
            SetDisplayText();
            HandleAnswerChangedOnBgWorker();
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);

            // When nothing else changed, the widget re-reads the model's answer text to resync
            // Position and Address.
            if (changeFlag == FormElementStateChange.NONE)
                SetBinaryData(Model.AnswerText);
        }
        #endregion
    }
}
