namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Alignment along either axis. Auto (align-self only) takes the parent's AlignItems; Stretch
    /// fills the line across; the Space values spread free space between or around items and lines.
    /// </summary>
    public enum FlexAlign
    {
        Auto,
        Stretch,
        Center,
        Start,
        End,
        SpaceBetween,
        SpaceEvenly,
        SpaceAround
    }
}
