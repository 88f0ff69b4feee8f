/*
 * Builds the layout of a video form field as four named buttons: Capture, Choose, Play and Clear,
 * with no preview element. After the base layout is built, flow layout stacks all four in one
 * column capped in width. Horizontal puts all four into the header's ActionLayout. Vertical keeps
 * only Clear in the header and adds the other three to the body as VBinaryButtons. Each button
 * takes its colors and icon from one of three configured tiers, all keyed by "Media": secondary
 * for Capture and Clear, primary for Choose and tertiary for Play.
 */
using System.Collections.Generic;
using Android.Media;
using ServiceStack;
using ServiceStack.Text;
using SkiaSharp;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class VideoVWidget : BinaryVWidget
    {
        /// <summary>
        /// Each property searches the children by name on every access. In flow layout the named
        /// element is a plain VButton, while in the horizontal and vertical layouts it is a
        /// VBinaryButton.
        /// </summary>
        public VButton CaptureBtn => this.Find<VButton>("CaptureBtn");
        public VButton ChooseBtn => this.Find<VButton>("ChooseBtn");
        public VButton PlayBtn => this.Find<VButton>("PlayBtn");

        /// <summary>
        /// Every branch adds an element named "ClearBtn", but this class exposes no property for
        /// it.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // The base layout is built first. The horizontal and vertical branches add into
            // HeaderLayout, which this class never creates itself.
            base.CreateLayout(displayType);

            // The chain has no final else, so any other display type gets only the base layout,
            // and the three button properties find nothing added here.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // This is a single column capped at MAX_FLOW_BUTTON_WIDTH, with each button
                // stretched across it. The top-to-bottom order is Capture, Choose, Play, Clear.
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
                            // The Count > 1 test is applied to each tier's map separately.
                            // Example: if the primary map has one entry and the secondary map has
                            // several, Choose gets no icon while Capture and Clear get the
                            // secondary "Media" icon.
                            Name = "CaptureBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"]
                                : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10, 0)
                            },
                            Text = VirtualUI.T.Capture
                        },
                        new VButton
                        {
                            Name = "ChooseBtn",
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Media"]
                                : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10, 0)
                            },
                            Text = VirtualUI.T.Choose
                        },
                        new VButton
                        {
                            Name = "PlayBtn",
                            BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Media"]
                                : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10, 0)
                            },
                            Text = VirtualUI.T.Play
                        },
                        new VButton
                        {
                            Name = "ClearBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"]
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
                // All four buttons share the header row, pushed to the trailing end by End
                // justification. Each VBinaryButton gets a short and a long text, for example
                // Capture and CaptureVideo. Its first argument is always true here because
                // displayType is Horizontal.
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
                            // Only Clear gets CornerRadius here; the three VBinaryButtons set no
                            // corner radius in this layout.
                            Name = "ClearBtn",
                            Flex = { Margin = FlexExtensions.All(10) },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"]
                                : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll
                        },
                        new VBinaryButton (
                            displayType == WidgetDisplayType.Horizontal,
                            VirtualUI.T.Capture,
                            VirtualUI.T.CaptureVideo)
                        {
                            Name = "CaptureBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"]
                                : string.Empty
                        },
                        new VBinaryButton (
                            displayType == WidgetDisplayType.Horizontal,
                            VirtualUI.T.Choose,
                            VirtualUI.T.ChooseVideo)
                        {
                            Name = "ChooseBtn",
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Media"]
                                : string.Empty
                        },
                        new VBinaryButton (
                            displayType == WidgetDisplayType.Horizontal,
                            VirtualUI.T.Play,
                            VirtualUI.T.PlayVideo)
                        {
                            Name = "PlayBtn",
                            BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Media"]
                                : string.Empty
                        }
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // In the vertical layout the header keeps only the Clear button; the other three
                // move into the body.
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
                            // An empty or unset secondary text color becomes null through
                            // ToNullIfEmpty and falls back to white.
                            Name = "ClearBtn",
                            Flex = { Margin = FlexExtensions.All(10) },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                                ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"]
                                : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll
                        },
                    }
                });

                // These are added straight into the body in the order Capture, Choose, Play.
                // Unlike the flow branch, they are not wrapped in a column capped in width, and no
                // Flex settings are given here. The first constructor argument is always false,
                // because displayType is Vertical inside this branch.
                AddRange(new List<VVisualElement>()
                {
                    new VBinaryButton (
                            displayType == WidgetDisplayType.Horizontal,
                            VirtualUI.T.Capture,
                            VirtualUI.T.CaptureVideo)
                    {
                        // The name matches the other branches, so CaptureBtn still finds this
                        // button. Its colors and icon lookup match the horizontal header version.
                        Name = "CaptureBtn",
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping is {Count: > 1} 
                            ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"]
                            : string.Empty
                    },
                    new VBinaryButton (
                            displayType == WidgetDisplayType.Horizontal,
                            VirtualUI.T.Choose,
                            VirtualUI.T.ChooseVideo)
                    {
                        Name = "ChooseBtn",
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping is {Count: > 1} 
                            ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Media"]
                            : string.Empty
                    },
                    new VBinaryButton (
                            displayType == WidgetDisplayType.Horizontal,
                            VirtualUI.T.Play,
                            VirtualUI.T.PlayVideo)
                    {
                        Name = "PlayBtn",
                        BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping is {Count: > 1} 
                            ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Media"]
                            : string.Empty
                    }
                });
            }
        }
    }
}
