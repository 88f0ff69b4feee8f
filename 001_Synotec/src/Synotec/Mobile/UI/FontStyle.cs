namespace Synotec.Mobile.UI
{
    /// <summary>
    /// Text style of a control. Normal is the default; Regular and None are other names for it.
    /// </summary>
    public enum FontStyle
    {
        Normal,
        Regular = Normal,
        None = Normal,
        Bold,
        Italic
    }
}
