/*
 * Defines a white list item with a checkbox inserted first in its container. The item has no top
 * margin when it is its parent's first child and a top margin of 2 otherwise.
 */
namespace Synotec.Mobile.UI
{
  public class VCheckBoxListItem : VListItem
  {
    public VCheckBox CheckBox => Find<VCheckBox>();
    public override string ReuseKey => base.ReuseKey + nameof(VCheckBoxListItem);

    public VCheckBoxListItem()
    {
      BgColor = "#FFFFFF";
      Flex.MarginFn = () => Parent.Children.IndexOf(this) > 0 ? FlexExtensions.Top(2, 0, 0, 0) : FlexExtensions.Top(0, 0, 0, 0);
      Container.InsertAt(0, new VCheckBox(nameof(CheckBox)) { Flex = { Margin = FlexExtensions.Right(10, 0, 0, 0), Shrink = 0 } });
    }
  }
}
