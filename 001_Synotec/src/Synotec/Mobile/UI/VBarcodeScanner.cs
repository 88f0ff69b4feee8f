/*
 * Wraps a native barcode scanner view as a control. ToNative builds the scanner from
 * SupportedFormats and AllowedLengths, and Attach wires its scan and error events, which store
 * into ScanResult or ScanError before the matching callback runs. Inside a VScrollLayout, scroll
 * changes stop the camera when the scanner leaves the screen and start it again when it returns.
 * Start and stop requests are queued by name and carried out in InvokeNative, and OnDetachNative
 * removes the subscriptions Attach made and shuts the camera down.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Widget;
using SyneLix;
using SyneLix.UI;
using SyneLix.Utils;
using ZXing;

namespace Synotec.Mobile.UI
{
    public class VBarcodeScanner : VControl
    {
        public VBarcodeScanner()
        {
            SelfSize = SelfSizeBarcodeScanner;
        }

        Android.Widget.ScrollView _scrollView;
        /// <summary>
        /// Last known on-screen state, so the camera is only started or stopped when it flips;
        /// starting at true means the first check acts only if the scanner is already off screen.
        /// </summary>
        private bool _scannerInView = true;

        public string ScanResult { get; set; }
        public Exception ScanError { get; set; }
        public List<BarcodeFormat> SupportedFormats { get; set; }
        public int[] AllowedLengths { get; set; }
        public Action<VBarcodeScanner> ScanOccurred { get; set; }
        public Action<VBarcodeScanner> ErrorOccurred { get; set; }

        /// <summary>
        /// Falls back to a 320 by 240 preview plus padding for each axis the layout leaves unset;
        /// with 8 units of padding per side and no width set, w becomes 320 + 16 = 336.
        /// </summary>
        protected void SelfSizeBarcodeScanner(ref float w, ref float h)
        {
            if (!FlexEngine.IsSet(Flex.Width))
            {
                w = 320 + Flex.Padding.Horizontal();
            }
            if (!FlexEngine.IsSet(Flex.Height))
            {
                h = 240 + Flex.Padding.Vertical();
            }
        }

        /// <summary>
        /// Each argument left null keeps its current value; formats and lengths only reach the
        /// native scanner when ToNative builds it.
        /// </summary>
        public VBarcodeScanner Set(
            string bgColor = null,
            Func<VControl, bool> enabledFn = null,
            bool? visible = null,
            Func<VVisualElement, bool> visibleFn = null,
            bool? excluded = null,
            Action<VBarcodeScanner> scanOccurred = null,
            Action<VBarcodeScanner> errorOccurred = null,
            List<BarcodeFormat> supportedFormats = null,
            int[] allowedLengths = null)
        {
            BgColor = bgColor ?? this._BgColor;
            Visibility = visible != null ? visible.Value.ToVisibility() : _Visibility;
            VisibleFn = visibleFn ?? VisibleFn;
            EnabledFn = enabledFn ?? EnabledFn;
            Excluded = excluded ?? Excluded;
            ScanOccurred = scanOccurred ?? ScanOccurred;
            ErrorOccurred = errorOccurred ?? ErrorOccurred;
            SupportedFormats = supportedFormats ?? SupportedFormats;
            AllowedLengths = allowedLengths ?? AllowedLengths;
            return this;
        }

        public void StartScanning()
        {
            // A hidden control queues no start request.
            if (Visible)
            {
                QueueNativeCall(nameof(StartScanning));
            }
        }

        public void StopScanning()
        {
            // Queued whatever the visibility; InvokeNative turns it into a full camera shutdown.
            QueueNativeCall(nameof(StopScanning));
        }

        //Events
        public virtual void OnScanOccurred(string result)
        {
            // The callback is read when the scheduled input runs, so a callback replaced in the
            // meantime is the one invoked.
            RecordUIEvent(result);
            ScanResult = result;
            if (ScanOccurred != null)
            {
                ScheduleInput(() =>
                {
                    ScanOccurred?.Invoke(this);
                });
            }
        }
        public virtual void OnErrorOccurred(Exception error)
        {
            RecordUIEvent(NO_PARAM);
            ScanError = error;
            if (ErrorOccurred != null)
            {
                ScheduleInput(() =>
                {
                    ErrorOccurred?.Invoke(this);
                });
            }
        }

        public override Android.Views.View ToNative()
        {
            var barcodeView = new BarcodeScanner(GetContext(), SupportedFormats, AllowedLengths);
            Attach(barcodeView);
            return barcodeView;
        }

        public override void Attach(Android.Views.View element, bool isReuse = false)
        {
            base.Attach(element, isReuse);
            UpdateUI(false);

            var barcode = NativeView as BarcodeScanner;
            if (barcode == null) return;
            barcode.ErrorOccurred += HandleError;
            // The scan handler is only hooked if ScanOccurred is set before attach; the error
            // handler is always hooked.
            if (ScanOccurred != null)
            {
                barcode.ScanOccurred += HandleScan;
            }
            // Scanning starts on attach without the visibility check that StartScanning applies.
            barcode.StartScanning();
            var sv = this.ParentOfType<VScrollLayout>()?.NativeView as Android.Widget.ScrollView;
            if (sv == null) return;
            _scrollView = sv;
            _scrollView.ScrollChange += HandleScrollChange;
            // Lets the native scanner run the in-view check itself and read its result.
            barcode.ScannerInScrollViewFn += CheckAndHandleScannerInScrollView;
        }

        private void HandleScan(object sender, Result e)
        {
            // The camera is shut down first so no further scans arrive; the callback then runs
            // directly, not through ScheduleInput.
            var barcode = NativeView as BarcodeScanner;
            if (barcode == null) return;
            barcode.ShutdownCamera();
            ScanResult = e?.Text;
            ScanOccurred?.Invoke(this);
        }

        private void HandleError(object sender, Exception e)
        {
            ScanError = e;
            ErrorOccurred?.Invoke(this);
        }

        void HandleScrollChange(object sender, EventArgs e = null)
        {
            CheckAndHandleScannerInScrollView();
        }

        /// <summary>
        /// Returns false when there is no scroll view, no native scanner or the control is hidden.
        /// </summary>
        bool CheckAndHandleScannerInScrollView()
        {
            if (_scrollView == null || !(NativeView is BarcodeScanner nativeScanner)) return false;
            if (!Visible) return false;
            var scrollBounds = new Android.Graphics.Rect();
            _scrollView.GetHitRect(scrollBounds);
            // True when any part of the scanner is on screen.
            var scannerVisible = nativeScanner.GetLocalVisibleRect(scrollBounds);
            if (scannerVisible == _scannerInView) return scannerVisible;
            if (scannerVisible)
            {
                nativeScanner.StartScanning();
                return _scannerInView = true;
            }
            else
            {
                // Scrolling away only stops scanning; ShutdownCamera is kept for explicit stops,
                // scans and detach.
                nativeScanner.StopScanning();
                return _scannerInView = false;
            }
        }

        public override bool InvokeNative(object[] parameters, string methodName)
        {
            // Base handlers take priority; false means the name was not handled here or no scanner
            // is attached.
            if (base.InvokeNative(parameters, methodName))
                return true;
            var barcode = NativeView as BarcodeScanner;
            if (barcode == null) return false;
            switch (methodName)
            {
                case nameof(StartScanning):
                    barcode.StartScanning();
                    break;
                case nameof(StopScanning):
                    barcode.ShutdownCamera();
                    break;
                default: return false;
            }
            return true;
        }

        public override void OnDetachNative()
        {
            // Kept in a local so the queued shutdown still reaches this scanner after the base
            // detach.
            var nativeView = NativeView;
            if (nativeView is BarcodeScanner barcode)
            {
                barcode.ScanOccurred -= HandleScan;
                barcode.ErrorOccurred -= HandleError;
                barcode.ScannerInScrollViewFn -= CheckAndHandleScannerInScrollView;
                RootLayout?.Context?.QueueOnUiThread(() =>
                {
                    barcode.ShutdownCamera();
                });
            }
            if (_scrollView != null) _scrollView.ScrollChange -= HandleScrollChange;
            _scrollView = null;
            base.OnDetachNative();
        }
    }
}
