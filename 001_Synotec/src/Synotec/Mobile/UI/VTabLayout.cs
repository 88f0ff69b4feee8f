/*
 * Declares a tab layout with a tabs-per-screen setting, and a tab button with a selected flag.
 */
namespace Synotec.Mobile.UI
{
  public class VTabLayout : VLayout<VTabButton>
  {
    public int TabsPerScreen { get; set; }
  }

  public class VTabButton : VButton
  {
    public bool IsSelected { get; set; }
  }
}
