using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /// <summary>
    /// Barcode widget base
    /// </summary>
    public class BarcodeBaseVWidget : BinaryVWidget
    {
        /// <summary>
        /// Highlighted text view
        /// </summary>
        public VLabel Result => Find<VLabel>("Result");

        /// <summary>
        /// External scanner textfield
        /// </summary>
        public VTextBox ExternalScannerTextBox => Find<VTextBox>("ExternalScannerTextBox");

        /// <summary>
        /// External scanner submit textfield value
        /// </summary>
        public VButton ExternalScannerSaveBtn => Find<VButton>("ExternalScannerSaveBtn");
    }
}
