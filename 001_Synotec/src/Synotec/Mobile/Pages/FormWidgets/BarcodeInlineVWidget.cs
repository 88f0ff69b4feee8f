/*
 * Builds a barcode widget that embeds a scanner element, and it lays out the same children
 * whatever display type is passed to CreateLayout. After the base layout, it adds a header action
 * row with clear and save buttons. It then adds a white result label, a text box and finally a
 * VBarcodeScanner named Scanner, which the Scanner property finds by that name.
 */
using System.Collections.Generic;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class BarcodeInlineVWidget : BarcodeBaseVWidget
    {
        /// <summary>
        /// Scanner calls Find on every read, so it can only find the scanner after CreateLayout has
        /// added it.
        /// </summary>
        public VBarcodeScanner Scanner => Find<VBarcodeScanner>(nameof(Scanner));

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // There is no branch on displayType: the header row, the buttons' colours and icons
            // from AppConfig, and the body children are identical in every layout. displayType is
            // only forwarded to the base call.
            base.CreateLayout(displayType);
            HeaderLayout.Add(new VLayout
            {
                Name = "ActionLayout",
                Flex = {
                    Height = 1,
                    Shrink = 0,
                    Justify = FlexAlign.End,
                    AlignItems = FlexAlign.Center,
                },
                Children =
                {
                    new VButton {
                        // FontColor becomes #FFFFFF when the configured secondary text colour is
                        // null or empty, since ToNullIfEmpty maps an empty string to null before
                        // the ?? fallback.
                        Name = "ClearBtn",
                        Flex = {
                            Margin = FlexExtensions.All(10),
                        },
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                        Text = VirtualUI.T.Clear,
                        CornerRadius = VirtualUI.S.CornersAll,
                    },
                    new BinaryVWidget.VBinaryButton (
                        displayHorizontal: true,
                        horizontalName: null,
                        verticalName: null
                    ) {
                        Name = nameof(ExternalScannerSaveBtn),
                        Text = VirtualUI.T.Save,
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                    },
                }
            });
            AddRange(new List<VVisualElement>
            {
                new VLabel
                {
                    Name = "Result",
                    Flex = { Padding = FlexExtensions.All(5) },
                    BgColor = "#FFFFFF",
                    CornerRadius = VirtualUI.S.CornersAll,
                    TextAlign = Align.Middle,
                },
                new VTextBox
                {
                    Name = nameof(ExternalScannerTextBox),
                    TextAlign = Align.Middle,
                },
            });
            // The scanner is added after the label and text box, making it the last child this
            // method adds.
            Add(
                new VBarcodeScanner
                {
                    Name = nameof(Scanner),
                }
            );
        }
    }
}
