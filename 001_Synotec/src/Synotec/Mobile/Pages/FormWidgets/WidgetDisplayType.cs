namespace Synotec.Mobile.Pages.FormWidgets
{
    /// <summary>
    /// How a form widget lays out its question and answer.
    /// </summary>
    public enum WidgetDisplayType
    {
        Standard,
        Horizontal,
        Vertical,
        FlowLayout,
        FlowUnwrapped,
        Inline,
        FormReview
    }
}
