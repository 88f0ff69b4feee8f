namespace Synotec.Mobile.Presenters.FormWidgets
{
    /// <summary>
    /// Direction a gallery is paging in; None when it is not paging.
    /// </summary>
    public enum PageDirection
    {
        None,
        Left,
        Right
    }
}
