/*
 * Shows saved entries as a white, rounded list that grows to fill a column, with an empty-list
 * indicator below it in the same column. EntryList and EmptyList find the two again by name.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class SavedEntriesVPage : VPage
{
    public SavedEntriesVPage() => Add(NewRoot);
    
    private VLayout NewRoot => new()
    {
        Flex =
        {
            Direction = FlexDirection.Column,
            AlignItems = FlexAlign.Center,
            Margin = VirtualUI.S.ScreenMargin,
            Grow = 1
        },
        Children =
        {
            new VListView
            {
                Name= nameof(EntryList),
                BgColor = "#FFFFFF",
                CornerRadius = VirtualUI.S.CornersAll,
                Flex = { Grow = 1 }
            },
            new VListViewEmptyIndicator
            {
                Name = nameof(EmptyList),
                BgColor = "#FFFFFF",
                CornerRadius = VirtualUI.S.CornersAll
            }
        }
    };
    public VListView EntryList => Find<VListView>(nameof(EntryList))!;
    public VListViewEmptyIndicator EmptyList => Find<VListViewEmptyIndicator>(nameof(EmptyList))!;
}
