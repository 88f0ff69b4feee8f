/*
 * Control kinds on an icon board screen: title bar, icons and tray items.
 */
using ServiceStack;

namespace Synotec.Common.ServiceModel.Screens
{
    public enum IconBoardControlType
    {
        titleBar,
        iconItem,
        trayItem
    }
}
