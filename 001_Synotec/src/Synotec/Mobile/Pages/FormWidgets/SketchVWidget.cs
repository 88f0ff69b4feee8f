/*
 * Builds the layout of a sketch form field: an info label and an image inside a white
 * "ControlLayout", plus a capture (New) button and a Clear button. CreateLayout lets the base
 * build first and then adds children by display type. Flow layout puts the image area above a
 * button column capped in width. Horizontal puts both Clear and capture in the header's
 * ActionLayout, with the image area below. Vertical keeps only Clear in the header and adds the
 * capture button to the body, above the image area. CaptureBtn, Image and InfoText are found by
 * name, so they resolve only after CreateLayout has handled one of these three types.
 */
using System.Collections.Generic;
using ServiceStack;
using ServiceStack.Text;
using SkiaSharp;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class SketchVWidget : BinaryVWidget
    {
        /// <summary>
        /// The name "CaptureBtn" belongs to a plain VButton in flow layout and to a VBinaryButton
        /// in the other two layouts. This property asks for a VButton in every case.
        /// </summary>
        public VButton CaptureBtn => this.Find<VButton>("CaptureBtn");
        /// <summary>
        /// These lookups are not cached; each access searches the children again.
        /// </summary>
        public VImage Image => this.Find<VImage>("Image");
        public VLabel InfoText => this.Find<VLabel>("InfoText");

        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // The base layout is built before any branch. The header variants add into
            // HeaderLayout, which this class does not create.
            base.CreateLayout(displayType);

            // The chain has no final else, so any other display type gets only the base layout,
            // and the three lookup properties find nothing added here.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // The label and image are stacked in a centered white column. This is the only
                // branch that gives ControlLayout a Margin; the other two leave it unset.
                Add(new VLayout
                {
                    Name = "ControlLayout", 
                    BgColor = "#FFFFFF", 
                    Flex = 
                    { 
                        Direction = FlexDirection.Column, 
                        AlignItems = FlexAlign.Center, 
                        Margin = FlexExtensions.Bottom(10, 0, 0, 0) 
                    },
                    Children =
                    {
                        new VLabel
                        {
                            // No Text is assigned to this label anywhere in this layout; it is
                            // reached later through the InfoText property.
                            Name = "InfoText", 
                            Flex = { Padding = FlexExtensions.All(5)  },
                            FontSize = VirtualUI.S.FontSize_S, 
                            FontStyle = FontStyle.Italic,
                            FontColor = VirtualUI.S.Color_TextMediumDark,
                            TextAlign = Align.Middle
                        },
                        new VImage 
                        { 
                            Name = "Image",
                            TappedThrottleTimeoutMsOverride = 1000,
                            AutoFitToScreen =  true,
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                                MaxHeight = 800,
                                MaxWidth = 0.8f,
                                AlignSelf = FlexAlign.Center
                            }
                        }
                    }
                });

                // The buttons get their own column, capped at MAX_FLOW_BUTTON_WIDTH, and each
                // button stretches across it. This column is added after ControlLayout, so the
                // buttons appear below the image.
                Add(new  VLayout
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
                            // In flow layout, capture is a plain VButton with the text New, while
                            // the other layouts use a VBinaryButton that is given both New and
                            // CaptureNew. Both flow buttons look up the "Sketch" key in the
                            // secondary icon map, but only when that map has more than one entry.
                            Name = "CaptureBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] 
                                : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10, 0)
                            },
                            Text = VirtualUI.T.New
                        },
                        new VButton
                        {
                            Name = "ClearBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] 
                                : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10, 0)
                            },
                            Text = VirtualUI.T.Clear
                        }
                    }
                });
            }
            else if (displayType is WidgetDisplayType.Horizontal)
            {
                // The header holds Clear followed by capture, pushed to the trailing end by End
                // justification; only Clear gets rounded corners. The VBinaryButton's first
                // argument compares displayType with Horizontal, so it is always true inside this
                // branch.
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
                    Children = 
                    {
                        new VButton
                        {
                            // An empty or unset configured text color becomes null through
                            // ToNullIfEmpty and falls back to white.
                            Name = "ClearBtn",
                            Flex = { Margin = FlexExtensions.All(10) },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] 
                                : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.New, VirtualUI.T.CaptureNew)
                        { 
                            Name = "CaptureBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] 
                                : string.Empty,
                        },
                    }
                });

                // This is added after the header content, so the image area sits in the widget
                // body. Unlike the flow-layout ControlLayout, it has no Margin.
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex = { Direction = FlexDirection.Column, AlignItems = FlexAlign.Center},
                    Children =
                    {
                        new VLabel
                        {
                            Name = "InfoText", 
                            Flex = { Padding = FlexExtensions.All(5)  },
                            FontSize = VirtualUI.S.FontSize_S, 
                            FontStyle = FontStyle.Italic,
                            FontColor = VirtualUI.S.Color_TextMediumDark,
                            TextAlign = Align.Middle
                        },
                        new VImage 
                        { 
                            Name = "Image",
                            TappedThrottleTimeoutMsOverride = 1000,
                            AutoFitToScreen =  true,
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                                MaxHeight = 800,
                                MaxWidth = 0.8f,
                                AlignSelf = FlexAlign.Center
                            }
                        }
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // In the vertical layout the header keeps only the Clear button; the capture
                // button moves into the body below.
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
                    Children = 
                    {
                        new VButton
                        {
                            Name = "ClearBtn",
                            Flex = { Margin = FlexExtensions.All(10) },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] 
                                : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                    }
                });

                // Capture is added to the body before ControlLayout, so it appears above the label
                // and image. The first constructor argument is always false here, because
                // displayType is Vertical inside this branch; the horizontal branch passes true.
                AddRange(new List<VVisualElement>()
                {
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.New, VirtualUI.T.CaptureNew)
                    { 
                        Name = "CaptureBtn",
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                            ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] 
                            : string.Empty,
                    },
                });

                // This is the same label-and-image column as in the horizontal branch, so Image
                // and InfoText find the same kinds of elements in both.
                Add(new  VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex = { Direction = FlexDirection.Column, AlignItems = FlexAlign.Center},
                    Children =
                    {
                        new VLabel
                        {
                            Name = "InfoText", 
                            Flex = { Padding = FlexExtensions.All(5) },
                            FontSize = VirtualUI.S.FontSize_S, 
                            FontStyle = FontStyle.Italic,
                            FontColor = VirtualUI.S.Color_TextMediumDark,
                            TextAlign = Align.Middle
                        },
                        new VImage 
                        { 
                            Name = "Image",
                            TappedThrottleTimeoutMsOverride = 1000,
                            AutoFitToScreen =  true,
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                                MaxHeight = 800,
                                MaxWidth = 0.8f,
                                AlignSelf = FlexAlign.Center
                            }
                        }
                    }
                });
            }
        }
    }
}
