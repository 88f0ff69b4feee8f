/*
 * Builds the on-screen controls for an NFC form field: a result label plus Read, Write and Clear
 * buttons, arranged according to the display type passed to CreateLayout. The base layout is built
 * first. The flow, horizontal or vertical branch then appends its own controls, placing some in
 * the header layout and the rest in the widget body. Every control gets a fixed Name, and the
 * accessor properties at the end look controls up by those names, so the names must stay identical
 * across branches. Button colours and icons are read from the app configuration each time a layout
 * is built.
 */
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets;

public class NFCVWidget : BinaryVWidget
    {
        /// <summary>
        /// Picks one of three arrangements. For a display type other than FlowLayout, Horizontal or
        /// Vertical, nothing is added beyond the base layout, so the accessors below have no
        /// control of this class to find.
        /// </summary>
        public override void CreateLayout(WidgetDisplayType displayType)
        {
            // Runs before any control is added here, so whatever the base type builds comes first
            // and these controls are appended after it.
            base.CreateLayout(displayType);
            // Flow layout puts everything in the widget body: the result label on top, then a
            // column of three buttons.
            if (displayType == WidgetDisplayType.FlowLayout)
            {
                // A white container that holds only the result label. It is added before the
                // buttons so it shows above them in the column.
                Add(new VLayout()
                    {
                        Name = "ControlLayout",
                        BgColor = "#FFFFFF",
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            AlignItems = FlexAlign.Center,
                            Margin = 10.Bottom(0,0,0)
                        },
                        Children =
                        {
                            new VLabel()
                            {
                                // The Result property looks up this Name, so it must match in all
                                // three branches.
                                Name = "Result",
                                TextAlign = Align.Middle,
                            }
                        }
                    });
                
                // Width is capped at MAX_FLOW_BUTTON_WIDTH, and each button stretches across that
                // width through AlignSelf Stretch. This gives equal-width stacked buttons in the
                // order Read, Write, Clear.
                Add(new VLayout()
                {
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignItems = FlexAlign.Center,
                        MaxWidth = MAX_FLOW_BUTTON_WIDTH,
                    },
                    Children =
                    {
                        new VButton()
                        {
                            // The icon lookup runs only when the configured mapping has more than
                            // one entry. A null mapping makes ?.Count null, and null > 1 is false;
                            // a one-entry mapping also fails the test. Both cases give an empty
                            // icon; otherwise the NFC key is read. FontColor passes through
                            // ToNullIfEmpty, so an empty configured colour becomes null and falls
                            // back to white: "" gives #FFFFFF.
                            Name = "ReadTagBtn",
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon =  AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["NFC"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = 10.AllButTop(0)
                            },
                            Text = VirtualUI.T.Read
                        },
                        new VButton()
                        {
                            Name = "WriteTagBtn",
                            BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon =  AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["NFC"] : string.Empty,
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = 10.AllButTop(0)
                            },
                            Text = VirtualUI.T.Write
                        },
                        new VButton()
                        {
                            Name = "ClearBtn",
                            BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                            FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                            Icon =  AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["NFC"] : string.Empty, 
                            Flex =
                            {
                                AlignSelf = FlexAlign.Stretch,
                                Margin = 10.AllButTop(0)
                            },
                            Text = VirtualUI.T.Clear,
                        },
                    }
                });
            }
            else
            {
            
                // The non-flow branches split the buttons between the header and the body. Only
                // Horizontal and Vertical are handled.
                if (displayType == WidgetDisplayType.Horizontal)
                {
                    // In horizontal mode all three buttons go into an action strip in the header.
                    // Shrink 0 keeps the strip from being squeezed, and Justify End pushes the
                    // buttons to its far end, with Clear first.
                    HeaderLayout.Add(new VLayout()
                        {
                            Name = "ActionLayout",
                            Flex =
                            {
                                Height = 1f,
                                Shrink = 0, // Do not shrink the sides
                                Justify = FlexAlign.End,
                                AlignItems = FlexAlign.Center,
                            },
                            Children =
                            {
                                // Clear button first
                                new VButton()
                                {
                                    // Uses the same ClearBtn name as in the flow branch. Unlike
                                    // Read and Write, it has no accessor property in this class.
                                    Name = "ClearBtn",
                                    Flex =
                                    {
                                        Margin = 10.All(),
                                    },
                                    BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                                    FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                    Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1
                                        ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["NFC"]
                                        : string.Empty,
                                    Text = VirtualUI.T.Clear,
                                    CornerRadius = VirtualUI.S.CornersAll,

                                },
                                new VBinaryButton(displayType == WidgetDisplayType.Horizontal,
                                    VirtualUI.T.Read, VirtualUI.T.ReadTag)
                                {
                                    Name = "ReadTagBtn",
                                    BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                                    FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                    Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1
                                        ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["NFC"]
                                        : string.Empty,
                                },
                                new VBinaryButton(displayType == WidgetDisplayType.Horizontal,
                                    VirtualUI.T.Write, VirtualUI.T.WriteTag)
                                {
                                    Name = "WriteTagBtn",
                                    BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                                    FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                    Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1
                                        ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["NFC"]
                                        : string.Empty,
                                },
                            }
                        }
                    );
                    
                    // In horizontal mode the body holds only the result label, since all buttons
                    // sit in the header.
                    Add(new VLayout()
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
                                new VLabel()
                                {
                                    Name = "Result",
                                    TextAlign = Align.Middle,
                                }
                            }
                        });
                }
                else if (displayType == WidgetDisplayType.Vertical)
                {
                    // Vertical mode keeps only the Clear button in the header; Read and Write move
                    // into the body.
                    HeaderLayout.Add(new VLayout()
                        {
                            Name = "ActionLayout",
                            Flex =
                            {
                                Height = 1f,
                                Shrink = 0, // Do not shrink the sides
                                Justify = FlexAlign.End,
                                AlignItems = FlexAlign.Center,
                            },
                            Children =
                            {
                                // Clear button first
                                new VButton()
                                {
                                    // Built the same way as the horizontal Clear button, so the
                                    // colour and icon fallbacks and the corner radius behave
                                    // identically.
                                    Name = "ClearBtn",
                                    Flex =
                                    {
                                        Margin = 10.All(),
                                    },
                                    BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                                    FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                    Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1
                                        ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["NFC"]
                                        : string.Empty,
                                    Text = VirtualUI.T.Clear,
                                    CornerRadius = VirtualUI.S.CornersAll,

                                },
                            }
                        }
                    );
                    
                    // Read and Write are added to the body before the ControlLayout, so they
                    // appear above the result label. The first VBinaryButton argument, displayType
                    // == WidgetDisplayType.Horizontal, is always false inside this branch, while
                    // the horizontal branch passes true. The two text arguments are the same in
                    // both branches.
                    AddRange(
                        [
                            new VBinaryButton(displayType == WidgetDisplayType.Horizontal,
                                VirtualUI.T.Read, VirtualUI.T.ReadTag)
                            {
                                // Named like the flow and horizontal Read button, so ReadTagBtn
                                // finds it whichever branch ran.
                                Name = "ReadTagBtn",
                                BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                                FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1
                                    ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["NFC"]
                                    : string.Empty,
                            },
                            new VBinaryButton(displayType == WidgetDisplayType.Horizontal,
                                VirtualUI.T.Write, VirtualUI.T.WriteTag)
                            {
                                Name = "WriteTagBtn",
                                BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                                FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                                Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1
                                    ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["NFC"]
                                    : string.Empty,
                            }
                        ]);
                    
                    // Added last, so the result label sits below the Read and Write buttons.
                    Add(new VLayout()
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
                                new VLabel()
                                {
                                    Name = "Result",
                                    TextAlign = Align.Middle,
                                }
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Each accessor calls Find by name on every read, so it returns whatever control carries
        /// that name when read. Renaming a control in CreateLayout without updating these strings
        /// breaks the lookup.
        /// </summary>
        public VButton ReadTagBtn => Find<VButton>("ReadTagBtn");
        public VButton WriteTagBtn => Find<VButton>("WriteTagBtn");
        /// <summary>
        /// The Result label exists in every arrangement that adds controls (flow, horizontal and
        /// vertical), each time inside a white ControlLayout.
        /// </summary>
        public VLabel Result => Find<VLabel>("Result");
    }
