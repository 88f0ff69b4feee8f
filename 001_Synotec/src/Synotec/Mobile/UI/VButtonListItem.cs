/*
 * Defines a list item that inserts a button into its container at index 3 and appends its type
 * name to the reuse key.
 */
using Synotec.Common;

namespace Synotec.Mobile.UI
{
  public class VButtonListItem : VListItem
  {
    public VButton Button => Find<VButton>();
    public override string ReuseKey => base.ReuseKey + nameof(VButtonListItem);

    public VButtonListItem()
    {
      Container.InsertAt(3, new VButton(nameof(Button)) { Flex = { Margin = new(10, 5, 0, 0) } });
    }
  }
}
