/*
 * Builds the layout of a signature form field: a white drawing canvas in a gray frame, plus a
 * Clear button. CreateLayout lets the base widget build first and then adds different children for
 * each display type. In flow layout the canvas sits above a button column capped in width, and its
 * height comes from the parent cell's width. In the horizontal and vertical layouts, Clear goes
 * into the header and the canvas height comes from the screen width. SignatureCanvas finds the
 * canvas by name, so it only resolves after CreateLayout has handled one of the three display
 * types.
 */
using System;
using System.Linq;
using ServiceStack;
using SkiaSharp;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class SignatureVWidget : BinaryVWidget
    {
        /// <summary>
        /// This is a fresh name lookup on every access, not a stored reference. Every branch below
        /// names its canvas "SignatureCanvas", so the lookup works whichever of the three layouts
        /// was built.
        /// </summary>
        public VDrawCanvas SignatureCanvas => this.Find<VDrawCanvas>("SignatureCanvas");
        
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // The base layout is built before any branch runs. The horizontal and vertical
            // branches add into HeaderLayout, which this class never creates itself.
            base.CreateLayout(displayType);
            
            // The chain has no final else, so any other display type gets only the base layout,
            // with no canvas and no Clear button.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // This caps the frame's width. The same 610 also feeds the height formula, which
                // keeps the frame at about a 2.3:1 width-to-height ratio.
                var maxSignatureWidth = 610;
                // HeightFn is a lambda, so the parent VFlowLayout's CellWidth is read whenever the
                // height is computed, not now. Example: a CellWidth of 460 gives 460 / 2.30 = 200.
                // A CellWidth of 900 is capped to 610, which gives 265.2, and the int cast
                // truncates that to 265.
                Add(new VLayout
                {
                    Flex = 
                    { 
                        MaxWidth = maxSignatureWidth,
                        HeightFn = () => (int) (Math.Min(maxSignatureWidth, ParentOfType<VFlowLayout>().CellWidth) / 2.30f),
                        Margin = FlexExtensions.All(5),
                        Padding = FlexExtensions.All(2),
                        AlignSelf = FlexAlign.Stretch
                    },
                    BgColor = "#D3D3D3",
                    Children = 
                    {
                        new VDrawCanvas
                        {
                            // The gray parent background, shown through its 2-unit padding, acts
                            // as a thin frame around this white surface.
                            Name = "SignatureCanvas",
                            Flex = {Width = 1, Height = 1},
                            BgColor = "#FFFFFF"
                        }
                    }
                });
                
                Add(new VLayout
                {
                    Flex = 
                    { 
                        Direction = FlexDirection.Column, 
                        AlignItems = FlexAlign.Center,
                        MaxWidth = MAX_FLOW_BUTTON_WIDTH,
                    },
                    Children =
                    {
                        new VButton
                        {
                            // ToNullIfEmpty turns an empty configured color into null, so both an
                            // unset and an empty color fall back to white. The icon map is indexed
                            // with "Signature" only when it is non-null and has more than one
                            // entry; otherwise the button gets no icon.
                            Name = "ClearBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Signature"] 
                                : string.Empty,
                            Text = VirtualUI.T.Clear,
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                                AlignSelf = FlexAlign.Stretch,
                            }
                        }
                    }
                });
            }
            else if (displayType is WidgetDisplayType.Horizontal)
            {
                // Clear goes into the header's ActionLayout, where End justification pushes it to
                // the trailing edge. It also gets rounded corners, which the flow-layout button
                // does not.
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
                    Children = { new VButton
                    {
                        Name = "ClearBtn",
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                            ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Signature"] 
                            : string.Empty,
                        Text = VirtualUI.T.Clear,
                        CornerRadius = VirtualUI.S.CornersAll,
                        Flex = { Margin = FlexExtensions.All(10) },
                    }}
                });

                var maxSignatureWidth = 610;
                // Here the height follows the screen width rather than a parent cell. Example: a
                // 360-wide screen gives 360 / 2.3 = 156.5, truncated to 156. Any width of 610 or
                // more gives 265, just under the MaxHeight of 270.
                Add(new VLayout
                {
                    Flex = 
                    { 
                        Grow = 1,
                        HeightFn = () => (int)(Math.Min(maxSignatureWidth, AppConfig.DeviceInfo.ScreenWidth) / 2.3),
                        MaxWidth = maxSignatureWidth,
                        MaxHeight = 270,
                        Margin = FlexExtensions.All(5),
                        Padding = FlexExtensions.All(2),
                        AlignSelf = FlexAlign.Center,
                    },
                    BgColor = "#D3D3D3",
                    Children = 
                    {
                        new VDrawCanvas
                        {
                            Name = "SignatureCanvas",
                            Flex = {Width = 1, Height = 1},
                            BgColor = "#FFFFFF"
                        }
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // This branch builds the same header Clear button and screen-width-based canvas as
                // the horizontal branch; the two differ only in formatting.
                HeaderLayout.Add(new VLayout
                {
                    Name = "ActionLayout",
                    Flex = 
                    {
                        Height = 1,
                        Shrink = 0,
                        Justify = FlexAlign.End,
                        AlignItems = FlexAlign.Center
                    },
                    Children = { new VButton
                    {
                        Name = "ClearBtn",
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                            ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Signature"] 
                            : string.Empty,
                        Text = VirtualUI.T.Clear,
                        CornerRadius = VirtualUI.S.CornersAll,
                        Flex = { Margin = FlexExtensions.All(10) },
                    }}
                });

                var maxSignatureWidth = 610;
                
                Add(new VLayout
                {
                    Flex = 
                    { 
                        Grow = 1,
                        HeightFn = () => (int) (Math.Min(maxSignatureWidth, AppConfig.DeviceInfo.ScreenWidth) / 2.3),
                        MaxWidth = maxSignatureWidth,
                        MaxHeight = 270,
                        Margin = FlexExtensions.All(5),
                        Padding = FlexExtensions.All(2),
                        AlignSelf = FlexAlign.Center
                    },
                    BgColor = "#D3D3D3",
                    Children = 
                    {
                        new VDrawCanvas
                        {
                            Name = "SignatureCanvas",
                            Flex = {Width = 1, Height = 1},
                            BgColor = "#FFFFFF"
                        }
                    }
                });
            }
        }
    }
}
