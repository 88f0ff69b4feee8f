namespace Synotec.Mobile.UI
{
    /// <summary>
    /// HTML-like names for flex sizes, for pages that import the class statically.
    /// </summary>
    public static class HtmlVirtualLayoutCommands
    {
        /// <summary>
        /// Full width of the parent: flex sizes up to 1 are fractions of the parent's inner size.
        /// </summary>
        public const float Width_100 = 1f;
    }
}
