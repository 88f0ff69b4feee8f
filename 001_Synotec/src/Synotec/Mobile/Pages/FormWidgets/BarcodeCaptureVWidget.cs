/*
 * Lays out a barcode capture widget on top of BarcodeBaseVWidget. It adds a scan button, a save
 * button for text typed by an external scanner, a clear button, a white result label and a text
 * box. The display type chosen in CreateLayout decides where each goes. Flow layout adds the label
 * and text box, then a centred column of the three buttons. Horizontal layout puts all three
 * buttons in the header action row and the label and text box in the body. Vertical layout keeps
 * clear and save in the header and adds the scan button, then the label and text box, to the body.
 */
using System.Collections.Generic;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class BarcodeCaptureVWidget : BarcodeBaseVWidget
    {
        /// <summary>
        /// ScanBtn calls Find with nameof(ScanBtn) on every read. Each of the three handled display
        /// types creates the scan button under that name, but only when CreateLayout runs.
        /// </summary>
        public VButton ScanBtn => Find<VButton>(nameof(ScanBtn));

        /// <summary>
        /// Calls base.CreateLayout first, then handles FlowLayout, Horizontal and Vertical in
        /// separate branches. Any other display type gets nothing added here. The button colours
        /// and icons are read from AppConfig.Provider.Config while this method runs.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            // Only in flow layout do the label and the text box each get a bottom margin of 10,
            // which separates them from the button column added after them.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                AddRange(new List<VVisualElement>
                {
                    new VLabel
                    {
                        // The result label has a fixed white background that is not taken from the
                        // config. Its name Result is a literal with no accessor in this class.
                        Name = "Result",
                        Flex = { Padding = FlexExtensions.All(5), Margin = FlexExtensions.Bottom(10) },
                        BgColor = "#FFFFFF",
                        CornerRadius = VirtualUI.S.CornersAll,
                        TextAlign = Align.Middle,
                    },
                    new VTextBox
                    {
                        Name = nameof(ExternalScannerTextBox),
                        TextAlign = Align.Middle,
                        Flex = { Margin = FlexExtensions.Bottom(10) },
                    },
                });
                // The save button uses All(10) while scan and clear use AllButTop(10), so save
                // alone carries a top margin. This widens the gap above it compared with the gap
                // above the clear button.
                Add(new VLayout()
                    {
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            AlignItems = FlexAlign.Center,
                            MaxWidth = MAX_FLOW_BUTTON_WIDTH,
                        },
                        Children = {
                            new VButton {
                                // An icon is taken from the mapping only when it has more than one
                                // entry, so a mapping with exactly one entry gives no icon even if
                                // that entry is "Barcode"; a mapping without a "Barcode" key gives
                                // none either.
                                Name = nameof(ScanBtn),
                                BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                                FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                                Flex = {
                                    AlignSelf = FlexAlign.Stretch,
                                    Margin = FlexExtensions.AllButTop(10),
                                },
                                Text = VirtualUI.T.Scan,
                            },
                            new VButton {
                                Name = nameof(ExternalScannerSaveBtn),
                                BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                                FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                                Flex = {
                                    AlignSelf = FlexAlign.Stretch,
                                    Margin = FlexExtensions.All(10),
                                },
                                Text = VirtualUI.T.Save,
                            },
                            new VButton {
                                Name = "ClearBtn",
                                BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                                FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                                Flex = {
                                    AlignSelf = FlexAlign.Stretch,
                                    Margin = FlexExtensions.AllButTop(10),
                                },
                                Text = VirtualUI.T.Clear,
                            },
                        },
                    }
                );
            }
            else if (displayType == WidgetDisplayType.Horizontal)
            {
                // All three buttons sit in the header action row here, in the order clear, save,
                // scan. The save button is a VBinaryButton built with displayHorizontal set to the
                // literal true and null for both label names, and its Text is set to
                // VirtualUI.T.Save in the initializer.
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
                            // FontColor falls back to #FFFFFF when BtnSecondaryTextColor is null
                            // or empty, because ToNullIfEmpty turns an empty string into null
                            // before ?? applies. A configured value such as #000000 passes through
                            // unchanged.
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
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                            Text = VirtualUI.T.Save,
                        },
                        new BinaryVWidget.VBinaryButton (
                            displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                            horizontalName: VirtualUI.T.Scan,
                            verticalName: VirtualUI.T.ScanBarcode
                        ) {
                            Name = nameof(ScanBtn),
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                        },
                    }
                });
                // The result label and text box are added to the body after the header row is
                // filled, without the bottom margins used in flow layout.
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
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // The vertical header matches the horizontal one except that it has no scan
                // button; the scan button is added to the body instead.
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
                            // If BtnSecondaryFieldIconMapping is null, ?.Count yields a null int?
                            // and null > 1 evaluates to false. The icon is then an empty string
                            // and the mapping is never indexed.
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
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                            Text = VirtualUI.T.Save,
                        },
                    }
                });
                // The save button above is given the literal true for displayHorizontal even in
                // this branch, while the scan button's flag is computed from displayType and comes
                // out false here.
                AddRange(new List<VVisualElement>
                {
                    new BinaryVWidget.VBinaryButton (
                        displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                        horizontalName: VirtualUI.T.Scan,
                        verticalName: VirtualUI.T.ScanBarcode
                    ) {
                        // Created under nameof(ScanBtn), which is the element the ScanBtn property
                        // finds in vertical layout.
                        Name = nameof(ScanBtn),
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping.GetValueOrDefault("Barcode", string.Empty) : string.Empty,
                    },
                });
                // A second AddRange adds the label and text box after the scan button, so the scan
                // button comes first among the body children this branch adds.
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
            }
        }
    }
}
