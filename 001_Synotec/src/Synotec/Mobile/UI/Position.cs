namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Side of a button its icon sits on, in the order of the native compound drawables. Left is the
    /// default.
    /// </summary>
    public enum Position
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
