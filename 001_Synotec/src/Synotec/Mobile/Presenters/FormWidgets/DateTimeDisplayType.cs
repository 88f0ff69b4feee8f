namespace Synotec.Mobile.Presenters.FormWidgets
{
    /// <summary>
    /// Display type of a date and time widget.
    /// </summary>
    public enum DateTimeDisplayType
    {
        FormReview
    }
}
