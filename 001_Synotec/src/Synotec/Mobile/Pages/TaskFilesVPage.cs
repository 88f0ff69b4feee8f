/*
 * Shows a white list that grows to fill a column, with an empty-list indicator below it. Unlike
 * the saved entries page, neither part has rounded corners. ItemsList and EmptyList find the two
 * again by name.
 */
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Pages;

public class TaskFilesVPage : VPage
{
    public TaskFilesVPage() => Add(NewRoot);
    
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
                Name= nameof(ItemsList),
                BgColor = "#FFFFFF",
                Flex = { Grow = 1 },
            },
            new VListViewEmptyIndicator
            {
                Name = nameof(EmptyList),
                BgColor = "#FFFFFF"
            }
        }
    };
    public VListView ItemsList => Find<VListView>(nameof(ItemsList))!;
    public VListViewEmptyIndicator EmptyList => Find<VListViewEmptyIndicator>(nameof(EmptyList))!;
}
