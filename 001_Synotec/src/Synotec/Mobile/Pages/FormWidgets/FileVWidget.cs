/*
 * Lays out the buttons of a file attachment widget: choose, view and clear. They are coloured with
 * the primary, tertiary and secondary button styles from AppConfig.Provider.Config. Flow layout
 * stacks all three in a capped, centred column. Horizontal layout puts them all in the header
 * action row, and vertical layout keeps clear in the header and adds choose and view to the body.
 * Icons come from the Attachment entry of each style's icon mapping, and the ChooseBtn and ViewBtn
 * properties find the buttons by the nameof names the layout gives them.
 */
using System.Collections.Generic;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Pages.FormWidgets
{
    public class FileVWidget : BinaryVWidget
    {
        /// <summary>
        /// Calls base.CreateLayout first. Display types other than the three handled here receive
        /// nothing more from this method.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // The column is capped at MAX_FLOW_BUTTON_WIDTH and each button stretches across
                // it, with a margin of 10 on every side but the top.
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
                            // When BtnPrimaryFieldIconMapping is null, ?.Count > 1 evaluates to
                            // false and the icon is empty; with exactly one entry it is also
                            // empty. With two or more entries, the icon is the value the mapping's
                            // indexer returns for the key Attachment.
                            Name = nameof(ChooseBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Attachment"] : string.Empty,
                            Flex = {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Choose,
                        },
                        new VButton {
                            Name = nameof(ViewBtn),
                            BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Attachment"] : string.Empty,
                            Flex = {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.View,
                        },
                        new VButton {
                            Name = "ClearBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Attachment"] : string.Empty,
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
                // All three buttons go into the header row in the order clear, choose, view. Here
                // the choose and view VBinaryButtons get displayHorizontal true along with both
                // their short and long labels.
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
                            // FontColor becomes #FFFFFF when BtnSecondaryTextColor is null or
                            // empty, because ToNullIfEmpty turns an empty string into null before
                            // ?? applies.
                            Name = "ClearBtn",
                            Flex = {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Attachment"] : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                        new VBinaryButton (
                            displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                            horizontalName: VirtualUI.T.Choose,
                            verticalName: VirtualUI.T.ChooseFile
                        ) {
                            Name = nameof(ChooseBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Attachment"] : string.Empty,
                        },
                        new VBinaryButton (
                            displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                            horizontalName: VirtualUI.T.View,
                            verticalName: VirtualUI.T.ViewFile
                        ) {
                            Name = nameof(ViewBtn),
                            BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Attachment"] : string.Empty,
                        },
                    }
                });
            }
            else if (displayType == WidgetDisplayType.Vertical)
            {
                // Only the clear button stays in the header. The choose and view buttons are added
                // to the body below, where their displayHorizontal flag evaluates to false.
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
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Attachment"] : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                    }
                });
                AddRange(new List<VVisualElement>()
                {
                    new VBinaryButton (
                        displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                        horizontalName: VirtualUI.T.Choose,
                        verticalName: VirtualUI.T.ChooseFile
                    ) {
                        // The body buttons keep the names used in the other branches, so ChooseBtn
                        // and ViewBtn find them whichever layout was built.
                        Name = nameof(ChooseBtn),
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Attachment"] : string.Empty,
                    },
                    new VBinaryButton (
                        displayHorizontal: displayType == WidgetDisplayType.Horizontal,
                        horizontalName: VirtualUI.T.View,
                        verticalName: VirtualUI.T.ViewFile
                    ) {
                        Name = nameof(ViewBtn),
                        BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Attachment"] : string.Empty,
                    }
                });
            }
        }

        /// <summary>
        /// Both accessors call Find on each read. The clear button has no accessor here and is
        /// named by the literal ClearBtn.
        /// </summary>
        public VButton ChooseBtn => Find<VButton>(nameof(ChooseBtn));
        public VButton ViewBtn => Find<VButton>(nameof(ViewBtn));
    }
}
