/*
 * Lays out an image field with an info label, the image, and a second label after it, plus
 * Capture, Choose and Clear buttons placed by display type. FlowLayout puts the image block above
 * a width-capped column of all three buttons and returns. Horizontal puts Clear, Capture and
 * Choose into the header. Vertical keeps only Clear in the header and adds Capture and Choose to
 * the body ahead of the image block. Each getter at the end finds its element by the nameof name
 * assigned here.
 */
using System.Collections.Generic;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /// <summary>
    /// Button icons use the "Media" entry of the primary or secondary icon mapping, and only when
    /// that mapping has more than one entry. A null mapping, or one with a single entry, gives
    /// string.Empty because the lifted Count comparison is false. Font colors fall back to white
    /// when ToNullIfEmpty turns a null or empty configured color into null.
    /// </summary>
    public class ImageVWidget : BinaryVWidget
    {
        /// <summary>
        /// Any display type besides FlowLayout, Horizontal and Vertical leaves the widget with only
        /// what base.CreateLayout added.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            // The flow image block has 10 of top padding and 10 of bottom margin. The Horizontal
            // and Vertical blocks keep the padding but have no bottom margin.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // On short devices HeightFn returns 60% of screen height truncated to int: a
                // ScreenHeight of 1001 gives 600.6, then 600. On other devices it returns
                // float.NaN. Because it is a lambda, it reads AppConfig.DeviceInfo each time it is
                // invoked, not once when the layout is built. MaxHeight is set to 800 beside it.
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        Padding = FlexExtensions.Top(10),
                        Margin = FlexExtensions.Bottom(10),
                    },
                    Children =
                    {
                        new VLabel
                        {
                            // InfoText is created before the image and GeoText after it. Neither
                            // label gets text here.
                            Name = nameof(InfoText),
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10)
                            }
                        },
                        new VImage
                        {
                            Name = nameof(Image),
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10),
                                MaxHeight = 800,
                                AlignSelf = FlexAlign.Center,
                                HeightFn = () => AppConfig.DeviceInfo.IsShort ? (int)(AppConfig.DeviceInfo.ScreenHeight * .6) : float.NaN,
                                PreemptLayout = FlexPreempt.Self,
                            }
                        },
                        new VLabel
                        {
                            Name = nameof(GeoText),
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10)
                            }
                        }
                    },
                });

                // The buttons go in a separate centred column capped at MAX_FLOW_BUTTON_WIDTH.
                // Each button stretches to the column's width and has a 10 margin on every side
                // except the top.
                Add(new VLayout
                {
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        MaxWidth = MAX_FLOW_BUTTON_WIDTH
                    },
                    Children =
                    {
                        new VButton
                        {
                            // Capture and Clear use the secondary colors and icon mapping, and
                            // Choose uses the primary ones. This pairing is the same in every
                            // branch.
                            Name = nameof(CaptureBtn),
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Capture
                        },
                        new VButton
                        {
                            Name = nameof(ChooseBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Media"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Choose
                        },
                        new VButton
                        {
                            Name = nameof(ClearBtn),
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Clear
                        },
                    },
                });
                return;
            }
            // In Horizontal, the header's ActionLayout gets Clear followed by the two
            // VBinaryButtons. It fills the header height, does not shrink, and aligns its children
            // to the end.
            if (displayType == WidgetDisplayType.Horizontal)
            {
                //Vertical - Horizontal
                #region Vertical-Horizontal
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
                            // Only Clear gets CornerRadius. Capture and Choose are VBinaryButtons
                            // whose first constructor argument is true, because displayType is
                            // Horizontal within this branch.
                            Name = nameof(ClearBtn),
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"] : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Capture, VirtualUI.T.CaptureImage)
                        {
                            Name = nameof(CaptureBtn),
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"] : string.Empty,
                        },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Choose, VirtualUI.T.ChooseImage)
                        {
                            Name = nameof(ChooseBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Media"] : string.Empty,
                        },
                    },
                });
                // The body then holds only the image block, with the same children, names and
                // HeightFn as the flow version but no bottom margin.
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        Padding = FlexExtensions.Top(10),
                    },
                    Children =
                    {
                        new VLabel
                        {
                            // Each of the three branches creates InfoText, Image and GeoText
                            // exactly once, so the getters below find a single match after any
                            // handled layout.
                            Name = nameof(InfoText),
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10)
                            }
                        },
                        new VImage
                        {
                            Name = nameof(Image),
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10),
                                MaxHeight = 800,
                                AlignSelf = FlexAlign.Center,
                                HeightFn = () => AppConfig.DeviceInfo.IsShort ? (int)(AppConfig.DeviceInfo.ScreenHeight * .6) : float.NaN,
                                PreemptLayout = FlexPreempt.Self,
                            }
                        },
                        new VLabel
                        {
                            Name = nameof(GeoText),
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10)
                            }
                        }
                    },
                });
                #endregion
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                //Vertical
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
                            // Vertical keeps Clear alone in the header, styled as in Horizontal.
                            Name = nameof(ClearBtn),
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ?
                                AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"] : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                    },
                });
                // Capture and Choose join the body directly, before the image block is added.
                // Their first constructor argument is false because displayType is Vertical here.
                AddRange(new List<VVisualElement>
                {
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Capture, VirtualUI.T.CaptureImage)
                    {
                        Name = nameof(CaptureBtn),
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ?
                            AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Media"] : string.Empty,
                    },
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Choose, VirtualUI.T.ChooseImage)
                    {
                        Name = nameof(ChooseBtn),
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ?
                            AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Media"] : string.Empty,
                    },
                });
                // Repeats the Horizontal image block exactly. An edit to one copy is not carried
                // into the other or into the flow copy.
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        Padding = FlexExtensions.Top(10),

                    },
                    Children =
                    {
                        new VLabel
                        {
                            // With IsShort true and a ScreenHeight of 1280, HeightFn gives
                            // (int)768.0, which is 768. With a ScreenHeight of 1400 it gives 840,
                            // which is above the 800 set as MaxHeight.
                            Name = nameof(InfoText),
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10)
                            }
                        },
                        new VImage
                        {
                            Name = nameof(Image),
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10),
                                MaxHeight = 800,
                                AlignSelf = FlexAlign.Center,
                                HeightFn = () => AppConfig.DeviceInfo.IsShort ? (int)(AppConfig.DeviceInfo.ScreenHeight * .6) : float.NaN,
                                PreemptLayout = FlexPreempt.Self,
                            }
                        },
                        new VLabel
                        {
                            Name = nameof(GeoText),
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.AllButTop(10)
                            }
                        }
                    },
                });
            }
        }

        /// <summary>
        /// Resolves the Capture button by name. Flow builds it as a VButton and the other branches
        /// as a VBinaryButton, while the getter asks Find for VButton in every case.
        /// </summary>
        public VButton CaptureBtn
        {
            get { return Find<VButton>(nameof(CaptureBtn)); }
        }

        /// <summary>
        /// Same lookup for Choose, which also changes element kind between Flow and the other two
        /// branches.
        /// </summary>
        public VButton ChooseBtn
        {
            get { return Find<VButton>(nameof(ChooseBtn)); }
        }

        /// <summary>
        /// The image element. On short screens its height comes from HeightFn rather than a fixed
        /// value.
        /// </summary>
        public VImage Image
        {
            get { return Find<VImage>(nameof(Image)); }
        }

        /// <summary>
        /// Label created ahead of the image in every branch.
        /// </summary>
        public VLabel InfoText
        {
            get { return Find<VLabel>(nameof(InfoText)); }
        }

        /// <summary>
        /// Label created after the image in every branch.
        /// </summary>
        public VLabel GeoText
        {
            get { return Find<VLabel>(nameof(GeoText)); }
        }
    }
}
