/*
 * Builds a list-view placeholder, hidden by default, that stacks an icon and a title in a
 * centered, padded column. Both use the medium-dark text color; the icon has a height of 96 and
 * the title a height of 80.
 */
using Synotec.Common;

namespace Synotec.Mobile.UI
{
  public class VListViewEmptyIndicator : VLayout
  {
    public VLabel Title => Find<VLabel>();
    public VImage Icon => Find<VImage>();

    public VListViewEmptyIndicator()
    {
      CornerRadius = VirtualUI.S.CornersBottom;
      Visible = false;
      Flex = new FlexSettings {
        Direction = FlexDirection.Column,
        Padding = new (20.Fx(), 70.Fx()),
        AlignItems = FlexAlign.Center
      };

      AddRange([
        new VImage
        {
          Name = nameof(Icon),
          IconTint = VirtualUI.S.Color_TextMediumDark,
          Flex = { Height = 96 },
        },
        new VLabel
        {
          Name = nameof(Title),
          FontColor = VirtualUI.S.Color_TextMediumDark,
          FontSize = VirtualUI.S.FontSize_L,
          TextAlign = Align.Middle,
          Flex = { Height = 80, Margin = new(0, 5.Fx()) }
        }
      ]);
    }
  }
}
