/*
 * Lays out a location field with a hyperlink-colored location label, a Find Address button, and
 * GPS, Map and Clear buttons, arranged by display type. FlowLayout stacks the location block above
 * a width-capped column of all three action buttons. Horizontal puts Clear, GPS and Map into the
 * header. Vertical keeps only Clear in the header and adds GPS and Map to the body ahead of the
 * location block. The getters at the end look elements up by the same nameof names assigned here,
 * so they only match what CreateLayout added.
 */
using System;
using System.Collections.Generic;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Pages.FormWidgets
{
    /// <summary>
    /// Button colors and icons come from AppConfig.Provider.Config. Font color falls back to white
    /// when the configured text color is null or empty, because ToNullIfEmpty turns an empty string
    /// into null before ?? applies. An icon uses the "Location" entry only when its mapping has
    /// more than one entry. A null mapping makes ?.Count null and null &gt; 1 false, so it gets
    /// string.Empty, as does a mapping with exactly one entry.
    /// </summary>
    public class GeoPointVWidget : BinaryVWidget
    {
        /// <summary>
        /// Display types other than FlowLayout, Horizontal and Vertical match no branch, so they
        /// get only what base.CreateLayout added.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            base.CreateLayout(displayType);
            // The flow case adds the location block first and the button column second. Nothing
            // goes into HeaderLayout in this branch.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                //Flow
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        Margin = FlexExtensions.Bottom(10),
                    },
                    Children =
                    {
                        new VLabel
                        {
                            // This label has the same name in all three branches, and only one
                            // branch runs per call, so each built layout holds one
                            // LocationDisplay. No text is set here.
                            Name = nameof(LocationDisplay),
                            FontColor = VirtualUI.S.Color_Hyperlink,
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.All(5)
                            }
                        },
                        new VButton
                        {
                            Name = nameof(AddressBtn),
                            Text = VirtualUI.T.FindAddress,
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.All(10),
                            }
                        },
                    },
                });

                //Action buttons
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
                            // Unlike the Map, Clear and address buttons, the GPS icon value also
                            // passes through ToNullIfEmpty. An empty "Location" entry therefore
                            // gives null here rather than an empty string.
                            Name = nameof(GPSBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"].ToNullIfEmpty() : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.GPS
                        },
                        new VButton
                        {
                            Name = nameof(MapBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Map
                        },
                        new VButton
                        {
                            Name = nameof(ClearBtn),
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Location"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = FlexExtensions.AllButTop(10),
                            },
                            Text = VirtualUI.T.Clear
                        },
                    },
                });
                // Ends the flow case so none of the later checks run for it.
                return;
            }
            // In Horizontal, the header's ActionLayout holds all three action buttons. It takes
            // full height, does not shrink, and aligns its children to the end. The body gets only
            // the location block.
            if (displayType == WidgetDisplayType.Horizontal)
            {
                //Vertical - Horizontal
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
                            // Clear is the only plain VButton in the header and the only one with
                            // CornerRadius set. GPS and Map are VBinaryButtons whose first
                            // constructor argument is true, because displayType is Horizontal
                            // inside this branch.
                            Name = nameof(ClearBtn),
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Location"] : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.GPS, VirtualUI.T.GetGPSLocation)
                        {
                            Name = nameof(GPSBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"].ToNullIfEmpty() : string.Empty,
                        },
                        new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Map, VirtualUI.T.GetMapLocation)
                        {
                            Name = nameof(MapBtn),
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"] : string.Empty,
                        },
                    },
                });
                // Unlike the flow version, this location block has no bottom margin. Its address
                // button is capped by MAX_BUTTON_WIDTH instead of sitting in a column capped by
                // MAX_FLOW_BUTTON_WIDTH.
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                    },
                    Children =
                    {
                        new VLabel
                        {
                            Name = nameof(LocationDisplay),
                            FontColor = VirtualUI.S.Color_Hyperlink,
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.All(5)
                            }
                        },
                        new VButton
                        {
                            Name = nameof(AddressBtn),
                            Text = VirtualUI.T.FindAddress,
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                MaxWidth = MAX_BUTTON_WIDTH,
                                Margin = FlexExtensions.All(10),
                            }
                        },
                    },
                });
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
                            // In Vertical the header keeps only Clear, with the same styling and
                            // corner radius as in Horizontal.
                            Name = nameof(ClearBtn),
                            Flex =
                            {
                                Margin = FlexExtensions.All(10),
                            },
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Location"] : string.Empty,
                            Text = VirtualUI.T.Clear,
                            CornerRadius = VirtualUI.S.CornersAll,
                        },
                    },
                });

                //Vertical - Vertical
                AddRange(new List<VVisualElement>
                {
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.GPS, VirtualUI.T.GetGPSLocation)
                    {
                        // These are the same GPS and Map buttons as in the Horizontal header. Here
                        // the first constructor argument evaluates to false, since displayType is
                        // Vertical. AddRange adds both to the body before the location block is
                        // added.
                        Name = nameof(GPSBtn),
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"].ToNullIfEmpty() : string.Empty,
                    },
                    new VBinaryButton(displayType == WidgetDisplayType.Horizontal, VirtualUI.T.Map, VirtualUI.T.GetMapLocation)
                    {
                        Name = nameof(MapBtn),
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"] : string.Empty,
                    },
                });

                // This location block matches the Horizontal branch's block element for element.
                // An edit to one copy is not picked up by the other or by the flow copy.
                Add(new VLayout
                {
                    Name = "ControlLayout",
                    BgColor = "#FFFFFF",
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                    },
                    Children =
                    {
                        new VLabel
                        {
                            Name = nameof(LocationDisplay),
                            FontColor = VirtualUI.S.Color_Hyperlink,
                            TextAlign = Align.Middle,
                            Flex =
                            {
                                Margin = FlexExtensions.All(5)
                            }
                        },
                        new VButton
                        {
                            Name = nameof(AddressBtn),
                            Text = VirtualUI.T.FindAddress,
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Location"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                MaxWidth = MAX_BUTTON_WIDTH,
                                Margin = FlexExtensions.All(10),
                            }
                        },
                    },
                });
            }
        }

        /// <summary>
        /// Returns the element CreateLayout named GPSBtn. Flow builds it as a VButton and the other
        /// two branches as a VBinaryButton, while the getter asks Find for VButton in every case.
        /// </summary>
        public VButton GPSBtn
        {
            get { return Find<VButton>(nameof(GPSBtn)); }
        }

        /// <summary>
        /// Map button lookup. Like GPSBtn, it is created as a VButton in Flow and as a
        /// VBinaryButton in Horizontal and Vertical.
        /// </summary>
        public VButton MapBtn
        {
            get { return Find<VButton>(nameof(MapBtn)); }
        }

        /// <summary>
        /// Every handled display type creates this label, so the lookup has a target after any of
        /// the three branches.
        /// </summary>
        public VLabel LocationDisplay
        {
            get { return Find<VLabel>(nameof(LocationDisplay)); }
        }

        /// <summary>
        /// The address button is built inside the same ControlLayout as LocationDisplay in every
        /// branch, so the two lookups succeed together.
        /// </summary>
        public VButton AddressBtn
        {
            get { return Find<VButton>(nameof(AddressBtn)); }
        }
    }
}
