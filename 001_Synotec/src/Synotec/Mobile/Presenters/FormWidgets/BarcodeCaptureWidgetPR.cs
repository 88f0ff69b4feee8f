/*
 * Lets a form prompt capture a barcode by navigating to a separate capture view, passing
 * HandleBarCodeResult as the callback along with _barcodeConfig. InitialiseView sets up the scan
 * button, and ClearAnswer also resets the external-scanner text box.
 */
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Form.Api;
using System;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class BarcodeCaptureWidgetPR : BarcodeWidgetBasePR<BarcodeCaptureVWidget>
    {
        public BarcodeCaptureWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent) { }

        protected override void InitialiseView()
        {
            base.InitialiseView();
            // The button is hidden for read-only prompts and for an external scanner. Its label is
            // the short Scan or Replace text for Standard and FlowLayout displays and the Barcode
            // variant otherwise, switching from Scan to Replace once _answerText has a value.
            VView.ScanBtn.Set(size: ButtonSize, tapped: ScanTapped, visibleFn: (v) => !Model.IsReadOnly && (ScannerType != Synotec.Common.ServiceModel.Screens.ScannerType.ExternalScanner), enabledFn: v => !Model.IsReadOnly, textFn: v => !SharedUtils.HasValue(_answerText) ? (DisplayType == WidgetDisplayType.Standard || DisplayType == WidgetDisplayType.FlowLayout ? VirtualUI.T.Scan : VirtualUI.T.ScanBarcode) : DisplayType == WidgetDisplayType.Standard || DisplayType == WidgetDisplayType.FlowLayout ? VirtualUI.T.Replace : VirtualUI.T.ReplaceBarcode);
        }

        public void ScanTapped()
        {
            // The flag is raised before navigating. The completion callback lowers it only when
            // navigation fails, so after a successful navigation it stays set here.
            IsWaitingForData = true;
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.BarcodeCapture, new object[] { new Action<string>(HandleBarCodeResult), _barcodeConfig }), result =>
            {
                if (result.Failed)
                {
                    Parent.ShowAlert(VirtualUI.T.BarcodeScannerError);
                    IsWaitingForData = false;
                }
            });
        }

        public override void ClearAnswer()
        {
            if (ScannerType == Synotec.Common.ServiceModel.Screens.ScannerType.ExternalScanner)
            {
                // With an external scanner, the text box is emptied and refocused before the base
                // clear, so the next scan is typed into it.
                VView.ExternalScannerTextBox.Text = string.Empty;
                VView.ExternalScannerTextBox.Focus(true);
            }

            base.ClearAnswer();
        }
    }
}
