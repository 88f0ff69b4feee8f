namespace Synotec.Mobile.UI
{
    /// <summary>
    /// How an element shows: Hidden keeps its space, Gone takes none, and Cloaked stays in place even
    /// when the element is excluded.
    /// </summary>
    public enum Visibility
    {
        Visible,
        Hidden,
        Gone,
        Cloaked
    }
}
