/*
 * Builds the controls of an OCR form widget, picking the arrangement from the display type passed
 * to CreateLayout. Flow layout stacks a text box above a centred column of capture, choose and
 * clear buttons. Flow unwrapped puts all three buttons into the header's action layout and a
 * 25-line text box in the body. Vertical keeps only clear in the header and puts capture and
 * choose in the body ahead of the text box. The properties look controls up by name through Find,
 * so the names given here must match them.
 */
using Synotec.Common;
using Synotec.Mobile.UI;

using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Utils;
using ServiceStack;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /// <summary>
    /// OCR widget
    /// </summary>
    public class OCRVWidget : BinaryVWidget
    {
        /// <summary>
        /// Runs the base layout first, then adds controls for the chosen display type; any other
        /// display type gets nothing beyond the base layout.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);

            // Flow layout: a text box that stretches across the widget, with a 10-unit bottom
            // margin and at most 10 lines.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                Add(new VTextBox()
                {
                    Name = "Text",
                    Flex =
                    {
                        AlignSelf = FlexAlign.Stretch,
                        Margin = 10.Bottom(),
                    },
                    MaxLines = 10
                });
                
                // The button column is centred and capped at MAX_FLOW_BUTTON_WIDTH, and each
                // button stretches to its width. Font colour falls back to "#FFFFFF" when the
                // configured secondary text colour gives null. The "OCR" icon entry is used only
                // when the mapping holds more than one entry; a null mapping makes `?.Count > 1`
                // false, so the icon is an empty string.
                Add(
                    new VLayout{ Flex = { Direction = FlexDirection.Column, AlignItems = FlexAlign.Center, MaxWidth = MAX_FLOW_BUTTON_WIDTH }, Children =
                    {
                        new VButton  { Name = "CaptureBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty, Flex = { AlignSelf = FlexAlign.Stretch, Margin = 10.AllButTop() }, Text = VirtualUI.T.Capture},
                        new VButton  { Name = "ChooseBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty, Flex = { AlignSelf = FlexAlign.Stretch, Margin = 10.AllButTop() }, Text = VirtualUI.T.Choose},
                        new VButton  { Name = "ClearBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty, Flex = { AlignSelf = FlexAlign.Stretch, Margin = 10.AllButTop() }, Text = VirtualUI.T.Clear},
                    }});

                // Ends here so the flow layout gets only the text box and button column.
                return;
            }

            // Flow unwrapped: the first VBinaryButton argument compares displayType with
            // Horizontal, which is false inside this branch.
            if (displayType == WidgetDisplayType.FlowUnwrapped)
            {
                // The action layout has Shrink = 0, so it keeps its height of 1, and Justify = End
                // pushes its buttons to the end of the header.
                HeaderLayout.Add(new VLayout
                {
                    Name = "ActionLayout",
                    Flex =
                    {
                        Height = 1,
                        Shrink = 0,
                        Justify = FlexAlign.End,
                        AlignItems = FlexAlign.Center,
                    },
                    Children = {

                        new VButton  { Name = "ClearBtn", Flex = { Margin = 10.All() }, BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty, Text = VirtualUI.T.Clear, CornerRadius = VirtualUI.S.CornersAll },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Capture, VirtualUI.T.CaptureImage) { Name = "CaptureBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Choose, VirtualUI.T.ChooseImage) { Name = "ChooseBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty },

                    }
                });
                
                // Added after the header buttons: a full-width text box of up to 25 lines.
                Add(new VTextBox()
                {
                    Name = "Text",
                    Flex =
                    {
                        Width = 1,
                    },
                    MaxLines = 25
                });

                return;
            }

            // Vertical: the header holds only the clear button; capture and choose move into the
            // body.
            if (displayType == WidgetDisplayType.Vertical)
            {
                HeaderLayout.Add(new VLayout
                {
                    Name = "ActionLayout",
                    Flex =
                    {
                        Height = 1,
                        Shrink = 0,
                        Justify = FlexAlign.End,
                        AlignItems = FlexAlign.Center,
                    },
                    Children = {

                                new VButton  { Name = "ClearBtn", Flex = { Margin = 10.All() }, BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty, Text = VirtualUI.T.Clear, CornerRadius = VirtualUI.S.CornersAll }

                            }
                });

                // Added before the text box, so the body holds the two binary buttons first, then
                // the text.
                AddRange(new List<VVisualElement>()
                {
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Capture, VirtualUI.T.CaptureImage) { Name = "CaptureBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty },
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Choose, VirtualUI.T.ChooseImage) { Name = "ChooseBtn", BgColor = VirtualUI.S.Color_SecondaryBtnBg, FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF", Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["OCR"] : string.Empty },
                });
                
                
                // Same full-width, 25-line text box as in the flow-unwrapped branch.
                Add(new VTextBox()
                {
                    Name = "Text",
                    Flex =
                    {
                        Width = 1,
                    },
                    MaxLines = 25
                });

            }
        }
        
        /// <summary>
        /// Capture button
        /// </summary>
        public VButton CaptureBtn => Find<VButton>("CaptureBtn");

        /// <summary>
        /// Choose button
        /// </summary>
        public VButton ChooseBtn => Find<VButton>("ChooseBtn");

        /// <summary>
        /// The OCR resultant text
        /// </summary>
        public VTextBox Text => Find<VTextBox>("Text");
    }
}
