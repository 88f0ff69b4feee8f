namespace Synotec.Common.Utils
{
    /// <summary>
    /// Quote character a string is escaped for.
    /// </summary>
    public enum StringEscapeType
    {
        SingleQuote,
        DoubleQuote
    }
}
