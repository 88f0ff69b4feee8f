/*
 * Builds a column-layout page with a search text box above an entry list view and an empty-list
 * indicator, and gives typed access to each of the three.
 */
using Synotec.Mobile.UI;
using static Synotec.Mobile.UI.VirtualUI;
using static Synotec.Mobile.UI.HtmlVirtualLayoutCommands;

namespace Synotec.Mobile.Pages;

public class HistoryVPage : VPage
{
    public HistoryVPage()
    {
        Add(NewRoot);
    }

    /// <summary>
    /// This is a getter, so each read builds a fresh tree; the constructor reads it once and adds
    /// the result.
    /// </summary>
    VLayout NewRoot => new() { Flex = { Direction = FlexDirection.Column, AlignItems = FlexAlign.Center, Margin = S.ScreenMargin, Grow = 1 }, Children = {
        new VTextBox { Name = "SearchBox", CornerRadius = S.CornersTop, Flex = { Margin = FlexExtensions.Bottom(1, 0, 0, 0), Width = Width_100 } },
        new VListView { Name = "EntryList", BgColor = "#FFFFFF", CornerRadius = S.CornersBottom, Flex = { Grow = 1 } },
        new VListViewEmptyIndicator { Name = "EmptyList", BgColor = "#FFFFFF" },
    }};

    public VTextBox SearchBox => Find<VTextBox>();
    public VListView EntryList => Find<VListView>();
    public VListViewEmptyIndicator EmptyList => Find<VListViewEmptyIndicator>();
}
