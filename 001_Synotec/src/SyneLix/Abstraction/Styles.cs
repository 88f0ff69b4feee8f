using Synotec.Mobile.Abstraction;

namespace SyneLix.Abstraction
{
    /// <summary>
    /// The Android look: the window shows each page's background gradient, and buttons are flat.
    /// </summary>
    public class Styles : StylesBase
    {
        public override bool HasImageBackground => false;

        public override AppTheme UI_Theme => AppTheme.Flat;
    }
}
