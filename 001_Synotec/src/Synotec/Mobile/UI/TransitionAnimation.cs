namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Animation used when a page's content changes.
    /// </summary>
    public enum TransitionAnimation
    {
        Fade,
        Left,
        Right
    }
}
