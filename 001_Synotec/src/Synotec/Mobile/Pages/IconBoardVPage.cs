/*
 * Builds the icon board screen as one column with four parts: a battery banner at the top, a
 * scrolling area whose inner layout wraps badge buttons into rows, a rounded tasks panel, and a
 * fixed-height tray of badge buttons. The constructor adds the tree once. Each public property
 * then finds a named control by the same string as its own name, and callers fill the icons, tasks
 * text and banner text through these properties. Unnamed images and layouts can be reached only as
 * parts of the tree.
 */
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class IconBoardVPage : VPage
{
    public IconBoardVPage() => Add(NewRoot);
    /// <summary>
    /// This property is expression-bodied, so each read builds a new tree. The constructor reads it
    /// once and adds that tree. Reading it again would create detached copies, not the page's own
    /// controls.
    /// </summary>
    private VLayout NewRoot => new()
    {
        Flex =
        {
            Direction = FlexDirection.Column,
            AlignItems = FlexAlign.Center,
            Grow = 1,
            PreemptLayout = FlexPreempt.ChildrenRecurse
        },
        Children =
        {
            new VLayout
            {
                // The banner is a row of three parts: an info icon, a text column and a forward
                // arrow. Their widths of .1, .8 and .1 add up to 1.
                Name = nameof(BatteryBanner),
                BgColor = "#FFFFFF",
                BorderColor = "#808080",
                BorderWidth = 1,
                Flex =
                {
                    Width = 1,
                    Height = 50,
                    AlignItems = FlexAlign.Start,
                    Padding = FlexExtensions.All(5),
                },
                Children =
                {
                    new VImage { 
                        Flex = {Width = .1f}, 
                        Icon = SystemIcon.Info.ToString() 
                    },
                    new VLayout
                    {
                        Flex = { Width = .8f, Direction = FlexDirection.Column, Padding = FlexExtensions.All(5) },
                        Children =
                        { 
                            new VLabel 
                            { 
                                // The title and subtitle start with VirtualUI.T texts. Their named
                                // accessors let callers replace that text.
                                Name = nameof(BatteryBannerTitle),
                                Text = VirtualUI.T.ImproveBgUploading,
                                FontSize = 13,
                                FontColor = "#000000",
                                FontStyle = FontStyle.Bold,
                                TextAlign = Align.Left,
                                Flex = { Width = 1 },
                            },
                            new VLabel 
                            { 
                                Name = nameof(BatteryBannerSubtitle), 
                                Text = VirtualUI.T.BatteryBannerSubTitile,
                                FontSize = 10,
                                FontColor = "#808080",
                                TextAlign = Align.Left,
                                Flex = { Width = 1 },
                            }
                        }
                    },
                    new VImage
                    {
                        Flex = { Width = .1f, Height = 20, AlignSelf = FlexAlign.Center },
                        Icon = SystemIcon.Forward.ToString()
                    }
                }
            },
            new VScrollLayout
            {
                Flex = { Direction = FlexDirection.Column, Grow = 1 },
                Children = {
                    new VLayout
                    {
                        // This wrapper centres the icon grid inside the scroll area and adds a top
                        // margin above it.
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            MinHeight = 1,
                            Margin = FlexExtensions.TopBottom(20, 0, 0),
                            Justify = FlexAlign.Center,
                            AlignItems = FlexAlign.Center
                        },
                        Children =
                        {
                            new VLayout<VBadgeButton>
                            {
                                // Wrap lets the badge buttons flow onto new rows. SpaceEvenly on
                                // both Justify and AlignContent spreads the buttons along each row
                                // and also spreads the rows.
                                Name = nameof(Icons),
                                Flex =
                                {
                                    MinHeight = 1,
                                    Wrap = FlexWrap.Wrap,
                                    AlignItems = FlexAlign.Start,
                                    Justify = FlexAlign.SpaceEvenly,
                                    AlignContent = FlexAlign.SpaceEvenly
                                }
                            }
                        }
                    }
                }
            },
            new VLayout
            {
                Name = nameof(TasksLayout),
                BgColor = "#EEEEEE",
                BorderColor = "#A9A9A9",
                BorderWidth = 1,
                CornerRadius = VirtualUI.S.CornersAll,
                Flex =
                {
                    Margin = FlexExtensions.AllButBottom(10, 15),
                    Padding = FlexExtensions.LeftRight(8, 0, 0),
                    Height = 50,
                    Width = 0,
                    AlignSelf = FlexAlign.Center,
                    AlignItems = FlexAlign.Center
                },
                Children =
                {
                    new VImage { Name = nameof(TasksIcon), Icon = SystemIcon.Flag.ToString(), Size = 32},
                    new VLayout
                    {
                        Flex = { Direction = FlexDirection.Column, Margin = FlexExtensions.Left(4, 0, 0, 0), Grow = 1, Justify = FlexAlign.Center},
                        Children =
                        {
                            new VLabel { Name = nameof(TasksTitle), FontStyle = FontStyle.Bold, FontSize = VirtualUI.S.FontSize_S},
                            new VLabel { Name = nameof(TasksDetails), FontStyle = FontStyle.Bold, FontSize = VirtualUI.S.FontSize_S-2, Flex = { Margin = FlexExtensions.Top(2) } },
                        }
                    }
                }
            },
            new VLayout<VBadgeButton>
            {
                Name = nameof(TrayIcons),
                Flex =
                {
                    Justify = FlexAlign.Center,
                    AlignItems = FlexAlign.Center,
                    Margin = FlexExtensions.AllButBottom(10, 15),
                    Height = 40
                }
            }
        }
    };
    
    /// <summary>
    /// Each accessor looks up its control by the string that nameof produces, which equals the Name
    /// given in NewRoot. Renaming only one side breaks the match. The ! only silences the nullable
    /// warning, so a failed lookup is not caught here.
    /// </summary>
    public VLayout<VBadgeButton> TrayIcons => Find<VLayout<VBadgeButton>>(nameof(TrayIcons))!;
    /// <summary>
    /// Icons is the wrapping grid inside the scroll area, and TrayIcons is the fixed row below the
    /// tasks panel. Both take VBadgeButton children.
    /// </summary>
    public VLayout<VBadgeButton> Icons => Find<VLayout<VBadgeButton>>(nameof(Icons))!;
    /// <summary>
    /// TasksLayout is the whole rounded panel. The three accessors below are its flag icon and its
    /// two bold labels, and those labels carry no text in the tree built here.
    /// </summary>
    public VLayout TasksLayout => Find<VLayout>(nameof(TasksLayout))!;
    public VImage TasksIcon => Find<VImage>(nameof(TasksIcon))!;
    public VLabel TasksTitle => Find<VLabel>(nameof(TasksTitle))!;
    public VLabel TasksDetails => Find<VLabel>(nameof(TasksDetails))!;
    
    /// <summary>
    /// These are the banner row and its two labels. The subtitle uses a smaller font and a grey
    /// colour.
    /// </summary>
    public VLayout BatteryBanner => Find<VLayout>(nameof(BatteryBanner))!;
    public VLabel BatteryBannerTitle => Find<VLabel>(nameof(BatteryBannerTitle))!;
    public VLabel BatteryBannerSubtitle => Find<VLabel>(nameof(BatteryBannerSubtitle))!;
}
