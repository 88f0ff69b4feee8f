/*
 * Builds the action buttons of an audio form widget, placing them according to the display type
 * passed to CreateLayout after the base layout has been built. Flow layout stacks capture, choose,
 * play and clear buttons in one centred column. Horizontal layout puts all four into an action row
 * inside HeaderLayout. Vertical layout keeps only the clear button in the header and adds the
 * other three to the widget body. The three public properties look the buttons up by the same
 * nameof names the layout assigns, so they only find something once CreateLayout has run.
 */
using System.Collections.Generic;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class AudioVWidget : BinaryVWidget
    {
        /// <summary>
        /// Runs base.CreateLayout before anything else, then takes exactly one of three branches. A
        /// display type other than FlowLayout, Horizontal or Vertical gets nothing added here
        /// beyond the base call.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // The column is capped at MAX_FLOW_BUTTON_WIDTH while each button stretches across
                // it, so all four buttons share one width. AllButTop(10) gives each button a
                // margin of 10 on the left, right and bottom but none on top, so consecutive
                // buttons end up 10 apart.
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
                            // Name is set from nameof(CaptureBtn), the same expression the
                            // CaptureBtn property passes to Find, so renaming the property keeps
                            // the element and its lookup matched.
                            Name = nameof(CaptureBtn),
                            BgColor = VirtualUI.S.Color_RedBtnBg,
                            Flex = {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Capture,
                        },
                        new VButton {
                            Name = nameof(ChooseBtn),
                            BgColor = VirtualUI.S.Color_DefaultBtnBg,
                            Flex = {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Choose,
                        },
                        new VButton {
                            Name = nameof(PlayBtn),
                            BgColor = VirtualUI.S.Color_GreenBtnBg,
                            Flex = {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Play,
                        },
                        new VButton {
                            Name = "ClearBtn",
                            BgColor = VirtualUI.S.Color_RedBtnBg,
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
                // Shrink 0 keeps the action row from shrinking, Justify End packs its buttons
                // toward the end of the row, and AlignItems Center centres them on the cross axis.
                // In this branch displayType == WidgetDisplayType.Horizontal is true, so each
                // VBinaryButton below receives the flag set along with both its short and long
                // label.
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
                            // The clear button is named with the string literal ClearBtn and has
                            // no accessor in this class, so any lookup for it must use that exact
                            // text.
                            Name = "ClearBtn",
                            Flex = {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_RedBtnBg,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                        new VBinaryButton (
                            displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                            horizontalName: VirtualUI.T.Capture,
                            verticalName: VirtualUI.T.CaptureAudio
                        ) {
                            Name = nameof(CaptureBtn),
                            BgColor = VirtualUI.S.Color_RedBtnBg
                        },
                        new VBinaryButton (
                            displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                            horizontalName: VirtualUI.T.Choose,
                            verticalName: VirtualUI.T.ChooseSound
                        ) {
                            Name = nameof(ChooseBtn),
                            BgColor = VirtualUI.S.Color_DefaultBtnBg
                        },
                        new VBinaryButton (
                            displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                            horizontalName: VirtualUI.T.Play,
                            verticalName: VirtualUI.T.PlayAudio
                        ) {
                            Name = nameof(PlayBtn),
                            BgColor = VirtualUI.S.Color_GreenBtnBg
                        },
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // Vertical layout reuses the header action row but puts only the clear button in
                // it. The capture, choose and play buttons go into the widget body through the
                // AddRange call below.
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
                            Name = "ClearBtn",
                            Flex = {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_RedBtnBg,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                    }
                });
                // Here displayType is Vertical, so the expression displayType ==
                // WidgetDisplayType.Horizontal evaluates to false for all three buttons. They are
                // built with the same label pairs as in the Horizontal branch.
                AddRange(new List<VVisualElement>()
                {
                    new VBinaryButton (
                        displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                        horizontalName: VirtualUI.T.Capture,
                        verticalName: VirtualUI.T.CaptureAudio
                    ) {
                        // The buttons keep the same nameof names as in the other branches, so
                        // CaptureBtn, ChooseBtn and PlayBtn find them whichever of the three
                        // layouts was built.
                        Name = nameof(CaptureBtn),
                        BgColor = VirtualUI.S.Color_RedBtnBg
                    },
                    new VBinaryButton (
                        displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                        horizontalName: VirtualUI.T.Choose,
                        verticalName: VirtualUI.T.ChooseSound
                    ) {
                        Name = nameof(ChooseBtn),
                        BgColor = VirtualUI.S.Color_DefaultBtnBg
                    },
                    new VBinaryButton (
                        displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                        horizontalName: VirtualUI.T.Play,
                        verticalName: VirtualUI.T.PlayAudio
                    ) {
                        Name = nameof(PlayBtn),
                        BgColor = VirtualUI.S.Color_GreenBtnBg
                    },
                });
            }
        }

        /// <summary>
        /// Each accessor is expression-bodied and calls Find on every read instead of storing the
        /// result, so it returns whatever element carries that name at the time of the read.
        /// </summary>
        public VButton CaptureBtn => Find<VButton>(nameof(CaptureBtn));
        public VButton ChooseBtn => Find<VButton>(nameof(ChooseBtn));
        public VButton PlayBtn => Find<VButton>(nameof(PlayBtn));
    }
}
