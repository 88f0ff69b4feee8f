namespace Synotec.Mobile.Abstraction
{
    /// <summary>
    /// How buttons are drawn: Gradient shades the base colour from light to dark with a border;
    /// Flat uses the base colour only, with no border.
    /// </summary>
    public enum AppTheme
    {
        Gradient,
        Flat
    }
}
