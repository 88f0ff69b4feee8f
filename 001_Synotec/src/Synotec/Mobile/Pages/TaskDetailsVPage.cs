/*
 * Builds the task details screen inside a scroll layout as one white card. The card holds a header
 * with the task icon, name and description, then a claim section, an accept/reject section with a
 * reason box, and a column of due-date and info labels followed by a list of activity rows. After
 * these come a reassign link, a reassign panel, a notes box and a complete button. Related
 * controls sit in their own named layouts, so the claim, accept/reject and reassign groups can be
 * reached as a whole as well as through their buttons. Nothing here hides or fills any section.
 * VTaskActivityRow is the row type the activity list holds.
 */
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class TaskDetailsVPage : VPage
{
    /// <summary>
    /// NewRoot builds a fresh tree on each read. The constructor reads it once and adds that tree
    /// to the page.
    /// </summary>
    public TaskDetailsVPage() => Add(NewRoot);
    
    /// <summary>
    /// The root is a VScrollLayout rather than a plain layout, so the card and all its sections sit
    /// in one scrolling container.
    /// </summary>
    private VScrollLayout NewRoot => new()
    {
        Flex =
        {
            Direction = FlexDirection.Column,
            Margin = VirtualUI.S.ScreenMargin,
            Grow = 1,
        },
        Children =
        {
            new VLayout
            {
                // The white card stacks every section in a column, in the order they appear below.
                Flex = { Direction = FlexDirection.Column },
                BgColor = "#FFFFFF",
                Children =
                {
                    new VLayout
                    {
                        // The header row puts the icon on the left with a right margin and a
                        // growing text column beside it. Both are centred on the cross axis.
                        Flex =
                        {
                            Padding = FlexExtensions.All(10),
                        },
                        BgColor = VirtualUI.S.Color_QuestionTextBg,
                        Children =
                        {
                            new VImage
                            {
                                Flex = { Margin = FlexExtensions.Right(10, 0, 0, 0), AlignSelf = FlexAlign.Center},
                                Name = nameof(TaskIcon),
                                Size = VirtualUI.S.IconSize
                            },
                            new VLayout
                            {
                                Flex =
                                {
                                    Direction = FlexDirection.Column,
                                    Grow = 1,
                                    AlignSelf = FlexAlign.Center
                                },
                                Children =
                                {
                                    new VLabel
                                    {
                                        // The name and description carry no text here. The name is
                                        // bold and the description uses the small font size.
                                        Name = nameof(TaskName),
                                        FontStyle = FontStyle.Bold
                                    },
                                    new VLabel
                                    {
                                        Name = nameof(TaskDescription),
                                        FontSize = VirtualUI.S.FontSize_S
                                    }
                                }
                            }
                        }
                    },
                    new VLayout
                    {
                        Name = nameof(ClaimHeader),
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            Padding = FlexExtensions.All(5),
                            AlignItems = FlexAlign.Center
                        },
                        Children =
                        {
                            new VButton
                            {
                                // Claim is the only child of ClaimHeader, a column that centres
                                // it.
                                Name = nameof(Claim), Text = VirtualUI.T.ClaimTask,
                                BgColor = VirtualUI.S.Color_GreenBtnBg, Size = Size.Large,
                            }
                        },
                    },
                    new VLayout
                    {
                        Name = nameof(AccepRejectHeader),
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            Margin = FlexExtensions.TopBottom(5, 0, 0)
                        },
                        Children =
                        {
                            new VLayout
                            {
                                // Accept and Reject share a fixed width of 120 and are spread
                                // evenly across the row. The reject reason box sits below them in
                                // the same header.
                                Flex = { Justify = FlexAlign.SpaceEvenly},
                                Children =
                                {
                                    new VButton
                                    {
                                        Name = nameof(Accept), BgColor = VirtualUI.S.Color_GreenBtnBg,
                                        Text = VirtualUI.T.Accept, Size = Size.Large,
                                        Flex = { Width = 120 }
                                    },
                                    new VButton
                                    {
                                        Name = nameof(Reject), BgColor = VirtualUI.S.Color_RedBtnBg,
                                        Text = VirtualUI.T.Reject, Size = Size.Large,
                                        Flex = { Width = 120 }
                                    },
                                }
                            },
                            new VTextBox
                            {
                                Name = nameof(RejectReason), Placeholder = VirtualUI.T.RejectReasonHint,
                                MinLines = 5, FontSize = VirtualUI.S.FontSize_M,
                            }
                        }
                    },
                    new VLayout
                    {
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            Padding = FlexExtensions.LeftRight(10, 0, 0)
                        },
                        Children =
                        {
                            new VLabel
                            {
                                // CompleteAt is bold and limited to two lines. PerformWithin is
                                // italic and blue. AdditionalInfo renders hyperlinks in its text.
                                // All three use the same TopBottom(5, 0, 0) margin. Below them,
                                // Activities stacks VTaskActivityRow children in a column.
                                Name = nameof(CompleteAt),
                                Flex =
                                {
                                    Margin = FlexExtensions.TopBottom(5, 0, 0)
                                },
                                FontSize = VirtualUI.S.FontSize_S,
                                FontStyle = FontStyle.Bold,
                                MaxLines = 2
                            },
                            new VLabel
                            {
                                Name = nameof(PerformWithin),
                                Flex =
                                {
                                    Margin = FlexExtensions.TopBottom(5, 0, 0)
                                },
                                FontStyle = FontStyle.Italic,
                                FontColor = "#0000FF",
                                FontSize = VirtualUI.S.FontSize_S
                            },
                            new VLabel
                            {
                                Name = nameof(AdditionalInfo),
                                Flex =
                                {
                                    Margin = FlexExtensions.TopBottom(5, 0, 0)
                                },
                                FontSize = VirtualUI.S.FontSize_S,
                                RenderHyperlinks = true,
                            },
                            new VLayout<VTaskActivityRow>
                            {
                                Name = nameof(Activities),
                                Flex =
                                {
                                    Direction = FlexDirection.Column,
                                    Margin =  FlexExtensions.TopBottom(15, 0, 0)
                                },
                            },
                        },
                    },
                    new VButton
                    {
                        Name = nameof(ReassignLink),
                        Flex =
                        {
                            AlignSelf = FlexAlign.Start,
                        },
                        Size = Size.Medium,
                        FontColor = VirtualUI.S.Color_Hyperlink,
                    },
                    new VLayout
                    {
                        Name = nameof(ReassignHeader),
                        BgColor = "#f5f5f5",
                        Flex =
                        {
                            Direction = FlexDirection.Column,
                            Padding = new FlexSpacing(10),
                            Margin = FlexExtensions.TopBottom(10, 0, 0)
                        },
                        Children =
                        {
                            new VLayout
                            {
                                // This row puts the reassign label, at a fixed width of 120,
                                // beside a user picker that grows to take the rest of the row.
                                Children =
                                {
                                    new VLabel
                                    {
                                        Name = nameof(ReassignLabel), FontSize = VirtualUI.S.FontSize_M,
                                        FontStyle = FontStyle.Bold,
                                        Flex = { Width = 120 }
                                    },
                                    new VPicker
                                    {
                                        Name = nameof(ReassignUsers), Flex = { Grow = 1 }
                                    },
                                }
                            },
                            new VLayout
                            {
                                Flex =
                                {
                                    Margin = FlexExtensions.Top(10, 0, 0, 0),
                                    Justify = FlexAlign.SpaceBetween
                                },
                                Children =
                                {
                                    new VButton
                                    {
                                        // SpaceBetween places Cancel and apply at the two ends of
                                        // the row. They use the same red and green backgrounds as
                                        // Reject and Accept.
                                        Name = nameof(ReassignCancel),
                                        BgColor = VirtualUI.S.Color_RedBtnBg,
                                        Size = Size.Medium,
                                        Text = VirtualUI.T.Cancel,
                                    },
                                    new VButton
                                    {
                                        Name = nameof(ReassignApply),
                                        BgColor = VirtualUI.S.Color_GreenBtnBg,
                                        Size = Size.Medium,
                                        Text = VirtualUI.T.ReassignTask,
                                    },
                                }
                            }
                        }
                    },
                    new VLayout
                    {
                        Flex =
                        {
                            Padding = FlexExtensions.All(10)
                        },
                        BgColor = VirtualUI.S.Color_QuestionTextBg,
                        Children =
                        {
                            new VLabel
                            {
                                // The notes label sits in a padded strip with the same background
                                // as the task header. The notes box below it has a minimum of five
                                // lines, like the reject reason box.
                                Name = nameof(NotesLabel),
                                FontStyle = FontStyle.Bold,
                            }
                        }
                    },
                    new VTextBox
                    {
                        Name = nameof(Notes),
                        MinLines = 5,
                        FontSize = VirtualUI.S.FontSize_M,
                        Placeholder = VirtualUI.T.NotesHint,
                    },
                    new VButton
                    {
                        Flex =
                        {
                            Padding = FlexExtensions.All(5),
                            Margin = FlexExtensions.TopBottom(10, 0, 0),
                            AlignItems = FlexAlign.Center,
                            AlignSelf = FlexAlign.Center
                        },
                        Name = nameof(Complete),
                        Text = VirtualUI.T.Complete,
                        BgColor = VirtualUI.S.Color_GreenBtnBg,
                        Size = Size.Large
                    }
                }
            }
        }
    };
    
    /// <summary>
    /// The accessors are grouped by section. Each one looks up the Name set in NewRoot with the
    /// same nameof, so renaming a property or a Name alone breaks the lookup. The ! only silences
    /// the nullable warning.
    /// </summary>
    public VImage TaskIcon => Find<VImage>(nameof(TaskIcon))!;
    public VLabel TaskName => Find<VLabel>(nameof(TaskName))!;
    public VLabel TaskDescription => Find<VLabel>(nameof(TaskDescription))!;
    
    //Claim header
    public VLayout ClaimHeader => Find<VLayout>(nameof(ClaimHeader))!;
    /// <summary>
    /// Claim sits inside ClaimHeader. ClaimHeader is exposed as a layout, so the whole section can
    /// be reached as one control.
    /// </summary>
    public VButton Claim => Find<VButton>(nameof(Claim))!;
    
    // Complete header
    public VButton Complete => Find<VButton>(nameof(Complete))!;
    
    // Reassign
    public VLayout ReassignHeader => Find<VLayout>(nameof(ReassignHeader))!;
    /// <summary>
    /// ReassignLink is a hyperlink-coloured button outside ReassignHeader. The label, picker and
    /// both buttons below live inside ReassignHeader.
    /// </summary>
    public VButton ReassignLink => Find<VButton>(nameof(ReassignLink))!;
    public VLabel ReassignLabel => Find<VLabel>(nameof(ReassignLabel))!;
    public VPicker ReassignUsers => Find<VPicker>(nameof(ReassignUsers))!;
    public VButton ReassignCancel => Find<VButton>(nameof(ReassignCancel))!;
    public VButton ReassignApply => Find<VButton>(nameof(ReassignApply))!;
    
    // Accept/Reject Header
    public VLayout AccepRejectHeader => Find<VLayout>(nameof(AccepRejectHeader))!;
    /// <summary>
    /// Accept, Reject and RejectReason all live inside AccepRejectHeader.
    /// </summary>
    public VButton Accept => Find<VButton>(nameof(Accept))!;
    public VButton Reject => Find<VButton>(nameof(Reject))!;
    public VTextBox RejectReason => Find<VTextBox>(nameof(RejectReason))!;
    
    /// <summary>
    /// These three labels and the Activities list share one padded column between the accept/reject
    /// section and the reassign link.
    /// </summary>
    public VLabel CompleteAt => Find<VLabel>(nameof(CompleteAt))!;
    public VLabel PerformWithin => Find<VLabel>(nameof(PerformWithin))!;
    public VLabel AdditionalInfo => Find<VLabel>(nameof(AdditionalInfo))!;
    public VLayout<VTaskActivityRow> Activities => Find<VLayout<VTaskActivityRow>>(nameof(Activities))!;
    public VLabel NotesLabel => Find<VLabel>(nameof(NotesLabel))!;
    public VTextBox Notes => Find<VTextBox>(nameof(Notes))!;
}

/// <summary>
/// A single activity row holds an icon, a growing column with details and subtitle text, and a
/// check box, all inside one inner layout.
/// </summary>
public class VTaskActivityRow : VLayout
{
    /// <summary>
    /// The constructor adds one inner layout that holds all the parts. The accessors below call
    /// Find on the row itself, so each row instance looks up its own icon, labels and check box by
    /// these names.
    /// </summary>
    public VTaskActivityRow()
    {
        // The inner layout sets Width = 1 and centres its items. Its top and bottom margin,
        // TopBottom(10, 0, 0), applies to every row that the Activities list stacks.
        Add(new VLayout
        {
            Flex =
            {
                Margin = FlexExtensions.TopBottom(10, 0, 0),
                Width = 1,
                AlignItems = FlexAlign.Center,
                Justify = FlexAlign.SpaceEvenly,
                AlignContent = FlexAlign.Center
            },
            Children =
            {
                new VImage
                {
                    // The icon has a size of 32 and a right margin that separates it from the text
                    // column.
                    Flex =
                    {
                        Margin = FlexExtensions.Right(10, 0, 0, 0)
                    },
                    Name = nameof(Icon), Size = 32
                },
                new VLayout
                {
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        Margin = FlexExtensions.LeftRight(5, 0, 0),
                        Grow = 1
                    },
                    Children =
                    {
                        new VLabel { Name = nameof(Details), FontSize = VirtualUI.S.FontSize_S },
                        new VLabel { Name = nameof(Subtitle), FontColor = VirtualUI.S.Color_TextLight, FontSize = VirtualUI.S.FontSize_S },
                    }
                },
                new VCheckBox
                {
                    Name = nameof(CheckBox),
                },
            }
        });
    }
    /// <summary>
    /// These accessors match the Names set in the constructor. Subtitle is the label that uses the
    /// light text colour.
    /// </summary>
    public VImage Icon => Find<VImage>(nameof(Icon))!;
    public VLabel Details => Find<VLabel>(nameof(Details))!;
    public VLabel Subtitle => Find<VLabel>(nameof(Subtitle))!;
    public VCheckBox CheckBox => Find<VCheckBox>(nameof(CheckBox))!;
}
