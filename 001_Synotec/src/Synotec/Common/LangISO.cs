namespace Synotec.Common
{    
    /// <summary>
    /// Supported interface languages as two-letter ISO 639-1 codes.
    /// </summary>
    public enum LangISO
    {
        en, // English
        es, // Spanish
        fr, // French
        pt, // Portuguese
        de, // German
        nl, // Dutch
        it
    }
}
