/*
 * Runs a barcode scan screen and hands the outcome back through a callback. The caller passes the
 * callback and a BarcodeConfig as the first two parameters. InitialisePage points the page's
 * scanner at HandleResult with the configured formats and lengths, and OnResume starts scanning
 * each time the page resumes. A scan passes the result text to the callback and exits. Going back
 * passes null instead.
 */
using System;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Presenters.FormWidgets;
using Synotec.Mobile.UI;
using ZXing;

namespace Synotec.Mobile.Presenters
{
    public class BarcodeCapturePR : PagePresenterBase<Object, BarcodeCaptureVPage>
    {
        private Action<String> _resultHandler;
        private BarcodeConfig  _config;

        public BarcodeCapturePR()
        {
            this.Title = T.ScanBarcode;
        }
        protected override void InitialiseModel(Object[] parameters)
        {
            // The `as` casts give null on a wrong type. A missing config then fails in
            // InitialisePage when SupportedFormats is read.
            _resultHandler = parameters[0] as Action<String>;
            _config        = parameters[1] as BarcodeConfig;
        }
        protected override void InitialisePage()
        {
            base.InitialisePage();
            Page.Scanner.Set(scanOccurred: HandleResult, supportedFormats: _config.SupportedFormats, allowedLengths: _config.AllowedLengths);
        }

        public override void OnResume()
        {
            // IsReady is cleared while the UI refreshes and scanning starts, and set again only
            // after both have run.
            IsReady = false;
            base.OnResume(); //Base first
            Page.UpdateUI();
            Page.Scanner.StartScanning();
            IsReady = true;
        }

        public void HandleResult(VBarcodeScanner scanner)
        {
            // A null scanner means the user cancelled via NavBackBtnTapped. The callback gets null
            // and SetExit is skipped, leaving navigation to the base back handler.
            if(scanner == null)
            {
                _resultHandler?.Invoke(null);
                return;
            }

            //if result is null then no beep
            if (scanner.ScanResult.HasValue()) VirtualUI.D.PlaySound(DeviceSound.ScannerBeep); //Sound must be before due to prev patented activation policies
            _resultHandler?.Invoke(scanner.ScanResult);
            SetExit();
        }
        protected override Boolean CanShowForceSync => false;
        protected override void NavBackBtnTapped()
        {
            // The callback is told about the cancellation before the base navigates away.
            HandleResult(null);
            base.NavBackBtnTapped();
        }
        public override void Dispose()
        {
            // Once this is cleared, any later HandleResult call invokes nothing, because both
            // invocations use the null-conditional operator.
            _resultHandler = null;
            Page?.Scanner?.StopScanning();
            base.Dispose();
        }
    }
}
