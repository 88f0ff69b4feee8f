namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Whether a container keeps its items on one line or breaks them onto new lines when the main
    /// axis is full.
    /// </summary>
    public enum FlexWrap
    {
        NoWrap,
        Wrap
    }
}
