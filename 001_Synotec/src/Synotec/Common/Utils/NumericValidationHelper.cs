using System.Text.RegularExpressions;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// Checks text meant for a number field.
    /// </summary>
    public static class NumericValidationHelper
    {
        private static readonly Regex PartialDecimalRegex = new Regex(@"^[+-]?(?:(?:\d+(?:[.,]\d*)?|[.,]\d*)(?:[eE][+-]?\d*)?)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// True for a decimal number or the start of one: an optional sign, digits with one '.' or
        /// ',' separator and an optional exponent ("12.5", "-3", "1,5", "1E+20", and partial
        /// forms such as "", "-", "1." or "2e"); false for anything else ("abc", "1.2.3").
        /// </summary>
        public static bool IsValidPartialDecimal(string text)
        {
            return text != null && PartialDecimalRegex.IsMatch(text.Trim());
        }
    }
}
