namespace Synotec.Mobile.Presenters.FormWidgets
{
    /// <summary>
    /// Display kind of a gallery media widget.
    /// </summary>
    public enum DisplayKind
    {
        Standard
    }
}
