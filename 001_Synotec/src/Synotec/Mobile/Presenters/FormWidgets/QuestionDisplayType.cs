namespace Synotec.Mobile.Presenters.FormWidgets
{
    /// <summary>
    /// Display type of a text question widget.
    /// </summary>
    public enum QuestionDisplayType
    {
        Inline
    }
}
