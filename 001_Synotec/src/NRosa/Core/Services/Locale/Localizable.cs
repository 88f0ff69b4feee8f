namespace NRosa.Core.Services.Locale
{
    /// <summary>
    /// Something whose texts depend on the current locale; told by the Localizer it registered
    /// with when the locale changes.
    /// </summary>
    public interface Localizable
    {
        void LocaleChanged(string locale, Localizer localizer);
    }
}
