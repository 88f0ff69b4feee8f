namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Horizontal alignment of a control's text. Left is the default.
    /// </summary>
    public enum Align
    {
        Left,
        Middle,
        Right
    }
}
