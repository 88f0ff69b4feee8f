/*
 * Scans barcodes within the widget itself. The inline scanner sends results to HandleBarCodeResult
 * and errors to an alert, is limited to the configured formats and lengths, and is stopped on
 * dispose.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Form.Api;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class BarcodeInlineWidgetPR : BarcodeWidgetBasePR<BarcodeInlineVWidget>
    {
        public BarcodeInlineWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent) { }

        protected override void InitialiseView()
        {
            base.InitialiseView();
            // The scanner shows only for editable prompts with no answer yet and no external
            // scanner, so a captured value hides it.
            VView.Scanner.Set(visibleFn: v => Model.IsReadOnly == false && SharedUtils.HasValue(_answerText) == false && (ScannerType != Synotec.Common.ServiceModel.Screens.ScannerType.ExternalScanner),
                scanOccurred: v => HandleBarCodeResult(v.ScanResult),
                errorOccurred: v => HandleBarcodeError());
            VView.Scanner.SupportedFormats = _barcodeConfig.SupportedFormats;
            VView.Scanner.AllowedLengths = _barcodeConfig.AllowedLengths;
        }

        private void HandleBarcodeError()
        {
            if (Parent == null)
                return;

            Parent.ShowAlert(VirtualUI.T.BarcodeScannerError);
        }

        public override void Dispose()
        {
            // The null-conditionals cover a view or scanner that was never created, and scanning
            // stops before base disposal runs.
            VView?.Scanner?.StopScanning();
            base.Dispose();
        }
    }
}
