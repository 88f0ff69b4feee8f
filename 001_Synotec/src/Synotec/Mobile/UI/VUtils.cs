namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Element helpers. This half is platform-free; the native-view helpers are in the platform
    /// half of the class.
    /// </summary>
    public static partial class VUtils
    {
        /// <summary>
        /// Screen height in dp of the phone the fixed sizes were designed for; below it a screen
        /// counts as short (DeviceBase.IsShort).
        /// </summary>
        private const float DESIGN_SCREEN_HEIGHT = 640f;

        /// <summary>
        /// A fixed size fitted to the screen: scaled down in proportion on screens shorter than the
        /// design height, kept as it is on taller ones (and while the height is unknown). For
        /// example 200 on a 480-high screen gives 150.
        /// </summary>
        public static float Fx(this int size)
        {
            var screenHeight = AppConfig.DeviceInfo?.ScreenHeight ?? 0;
            if (screenHeight <= 0 || screenHeight >= DESIGN_SCREEN_HEIGHT)
                return size;
            return size * screenHeight / DESIGN_SCREEN_HEIGHT;
        }

        /// <summary>
        /// An element that is not visible takes no room: Gone.
        /// </summary>
        public static Visibility ToVisibility(this bool visible) => visible ? UI.Visibility.Visible : UI.Visibility.Gone;
    }
}
