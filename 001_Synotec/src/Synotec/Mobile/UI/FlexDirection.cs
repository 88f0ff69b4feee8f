namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Main axis of a container. Row is the default; the Reverse values lay items out from the
    /// right or bottom edge.
    /// </summary>
    public enum FlexDirection
    {
        Row,
        RowReverse,
        Column,
        ColumnReverse
    }
}
