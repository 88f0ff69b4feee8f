/*
 * Builds a paging bar with one inner row holding first and previous buttons, a page label, and
 * then next and last buttons. The row spaces them evenly and aligns them to the center. Each
 * button is small, shows the matching system page icon and sets its tap throttle override to 0.
 * The named constructor runs the default one and then sets the control's name.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;

namespace Synotec.Mobile.UI
{
  public class VPagingControls : VLayout
  {
    public VButton PageFirst => Find<VButton>();
    public VButton PagePrevious => Find<VButton>();
    public VLabel PageLabel => Find<VLabel>();
    public VButton PageNext => Find<VButton>();
    public VButton PageLast => Find<VButton>();

    public VPagingControls()
    {
      Add(new VLayout
      {
        Flex = { Width = 1f, Justify = FlexAlign.SpaceEvenly, AlignItems = FlexAlign.Center },
        Children =
        {
          new VButton
          {
            Name = nameof(PageFirst),
            Size = Size.Small,
            Icon = SystemIcon.PageFirst.ToString(),
            TappedThrottleTimeoutMsOverride = 0
          },
          new VButton
          {
            Name = nameof(PagePrevious),
            Size = Size.Small,
            Icon = SystemIcon.PagePrevious.ToString(),
            TappedThrottleTimeoutMsOverride = 0
          },
          new VLabel
          {
            Name = nameof(PageLabel),
          },
          new VButton
          {
            Name = nameof(PageNext),
            Size = Size.Small,
            Icon = SystemIcon.PageNext.ToString(),
            TappedThrottleTimeoutMsOverride = 0
          },
          new VButton
          {
            Name = nameof(PageLast),
            Size = Size.Small,
            Icon = SystemIcon.PageLast.ToString(),
            TappedThrottleTimeoutMsOverride = 0
          },
        }
      });
    }

    public VPagingControls(string name) : this()
    {
      Name = name;
    }
  }
}
