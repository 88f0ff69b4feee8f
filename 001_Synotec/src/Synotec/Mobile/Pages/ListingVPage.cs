/*
 * Builds a page whose top row holds a search box with clear and filter buttons. Below it come an
 * item list view, a hidden bold label and an empty-list indicator, and each named element has a
 * typed accessor.
 */
using Synotec.Mobile.UI;
using static Synotec.Mobile.UI.VirtualUI;
using static Synotec.Mobile.UI.HtmlVirtualLayoutCommands;

namespace Synotec.Mobile.Pages;

public class ListingVPage : VPage
{
    public ListingVPage()
    {
        Add(NewRoot);
    }

    /// <summary>
    /// Rebuilt on each read. The search box grows to fill the row beside the two buttons, and the
    /// MoreInfo label starts hidden with a fixed height of 40.
    /// </summary>
    VLayout NewRoot => new() { Flex = { Margin = FlexExtensions.AllButBottom(10, 0), Direction = FlexDirection.Column, Grow = 1 }, Children = {
        new VLayout("SearchContainer"){ Flex = { Width = Width_100, AlignItems = FlexAlign.Center, PreemptLayout = FlexPreempt.SelfRecurse, Padding = FlexExtensions.AllButRight(S.ControlBorder, S.ControlBorder + S.TextBoxPadding) }, CornerRadius = S.CornersTop, Children = {
            new VTextBox { Name = "SearchBox", CornerRadius = S.CornersTop, Flex = { Grow = 1 } },
            new VButton { Name = "ClearBtn", Text = new('✕', 1), FontColor = S.Color_TextMediumDark },
            new VButton { Name = "FilterBtn", Icon = Common.ServiceModel.Screens.SystemIcon.Filter.ToString() } } },
        new VListView { Name = "ItemsList", Flex = { Grow = 1 }, CornerRadius = S.CornersBottom },
        new VLabel() { Name = "MoreInfo", Visible = false, FontStyle = FontStyle.Bold, TextAlign = Align.Middle, Flex = { Height = 40 }},
        new VListViewEmptyIndicator { Name = "EmptyListIndicator" }
    }};

    public VLayout SearchContainer  => Find<VLayout>();
    public VTextBox SearchBox       => Find<VTextBox>();
    /// <summary>
    /// Its text is a one-character string made from the ✕ character, while the filter button gets
    /// its icon from the Filter enum name.
    /// </summary>
    public VButton ClearBtn         => Find<VButton>();
    public VButton FilterBtn        => Find<VButton>();
    public VListView ItemsList      => Find<VListView>();
    public VLabel MoreInfo          => Find<VLabel>();
    public VListViewEmptyIndicator EmptyListIndicator => Find<VListViewEmptyIndicator>();
}
