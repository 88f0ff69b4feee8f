using Synotec.Mobile.Abstraction;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Gives the current styles to code outside the VirtualUI tree, as Style.S.
    /// </summary>
    public static class Style
    {
        public static StylesBase S => AppConfig.Styles;
    }
}
