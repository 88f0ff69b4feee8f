/*
 * Builds a sketch screen as a white column with a title label, a drawing canvas that takes the
 * spare height, a scrolling strip holding a layout for annotation images, and a row of four
 * buttons spread with space between them. Three of the buttons take colours and icons from the app
 * configuration when the tree is built. The scale mode button gets nothing here. Public properties
 * find each named control again by its name.
 */
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Pages;

public class SketchVPage : VPage
{
    public SketchVPage() => Add(NewRoot);
    
    private VLayout NewRoot => new()
    {
        Flex =
        {
            Direction = FlexDirection.Column,
            AlignItems = FlexAlign.Center,
            Padding = FlexExtensions.All(10),
            Grow = 1,
            Justify = FlexAlign.Center,
            PreemptLayout = FlexPreempt.ChildrenRecurse
        },
        BgColor = "#FFFFFF",
        Children =
        {
            new VLayout
            {
                // This row holds only the title label, so SpaceBetween has a single child to
                // place.
                Flex = { Justify = FlexAlign.SpaceBetween },
                Children =
                {
                    new VLabel
                    {
                        Name = nameof(SketchTitle),
                    },
                }
            },
            new VDrawCanvas
            {
                Name = nameof(DrawArea),
                Flex = { Grow = 1 }
            },
            
            new VScrollLayout
            {
                Name = nameof(AnnoScrollLayout),
                Flex = { Margin = FlexExtensions.Bottom(10, 0, 0, 0) },
                Children = 
                {
                    new VLayout
                    {
                        // AnnoImages is the inner layout of the scroll strip. Both it and the
                        // strip have their own names and accessors.
                        Name = nameof(AnnoImages)
                    }
                }
            },
            new VLayout
            {
                Flex =
                {
                    Justify = FlexAlign.SpaceBetween
                },
                Children =
                {
                    new VButton
                    {
                        // ToNullIfEmpty, from ServiceStack, turns an empty configured text colour
                        // into null, so the ?? falls back to white. The "Sketch" key is read only
                        // when the mapping has more than one entry. A null mapping makes Count
                        // null and the comparison false, which gives an empty icon. A single entry
                        // also gives an empty icon. The other two styled buttons use the same
                        // pattern with their own config entries.
                        Name = nameof(ColorBtn),
                        BgColor = VirtualUI.S.Color_TertiaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnTertiaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnTertiaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnTertiaryFieldIconMapping["Sketch"] : string.Empty
                    },
                    new VButton
                    {
                        Name = nameof(AnnoBtn),
                        BgColor = VirtualUI.S.Color_PrimaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnPrimaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnPrimaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnPrimaryFieldIconMapping["Sketch"] : string.Empty
                    },
                    new VButton
                    {
                        Name = nameof(ScaleModeBtn),
                    },
                    new VButton
                    {
                        Name = nameof(ClearBtn),
                        BgColor = VirtualUI.S.Color_SecondaryBtnBg,
                        FontColor = AppConfig.Provider.Config.BtnSecondaryTextColor.ToNullIfEmpty() ?? "#FFFFFF",
                        Icon = AppConfig.Provider.Config.BtnSecondaryFieldIconMapping?.Count > 1 ? AppConfig.Provider.Config.BtnSecondaryFieldIconMapping["Sketch"] : string.Empty
                    },
                }
            }
        }
    };
    
    /// <summary>
    /// Each lookup matches the Name string set in NewRoot through the same nameof.
    /// </summary>
    public VLabel SketchTitle => Find<VLabel>(nameof(SketchTitle))!;
    public VDrawCanvas DrawArea => Find<VDrawCanvas>(nameof(DrawArea))!;
    public VButton ClearBtn => Find<VButton>(nameof(ClearBtn))!;
    public VButton ColorBtn => Find<VButton>(nameof(ColorBtn))!;
    public VButton AnnoBtn => Find<VButton>(nameof(AnnoBtn))!;
    public VButton ScaleModeBtn => Find<VButton>(nameof(ScaleModeBtn))!;
    public VLayout AnnoImages => Find<VLayout>(nameof(AnnoImages))!;
    public VScrollLayout AnnoScrollLayout => Find<VScrollLayout>(nameof(AnnoScrollLayout))!;
}
