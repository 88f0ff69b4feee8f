using System.Globalization;
using System.Text;

namespace NRosa.Xform.Util
{
    /// <summary>
    /// Writes numbers as answer text: '.' as decimal point, no grouping separators.
    /// </summary>
    public static class NumberFormatter
    {
        /// <summary>
        /// Rounds to at most maxFractionDigits decimals (halves away from zero), keeps at least
        /// minFractionDigits, pads the integer part with leading zeros to minIntegerDigits and keeps
        /// only its last maxIntegerDigits digits. E.g. (3.14159, 1, 15, 2, 2) gives "3.14",
        /// (5, 1, 15, 2, 2) gives "5.00" and (0.5, 1, 15, 0, 0) gives "1".
        /// </summary>
        public static string Format(double value, int minIntegerDigits, int maxIntegerDigits, int minFractionDigits, int maxFractionDigits)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return value.ToString(CultureInfo.InvariantCulture);

            minFractionDigits = Math.Max(0, minFractionDigits);
            maxFractionDigits = Math.Max(minFractionDigits, maxFractionDigits);

            var pattern = new StringBuilder(new string('0', Math.Max(1, minIntegerDigits)));
            if (maxFractionDigits > 0)
            {
                pattern.Append('.')
                    .Append('0', minFractionDigits)
                    .Append('#', maxFractionDigits - minFractionDigits);
            }

            var text = value.ToString(pattern.ToString(), CultureInfo.InvariantCulture);

            var sign = text.StartsWith("-") ? "-" : string.Empty;
            var digits = text.Substring(sign.Length);
            var point = digits.IndexOf('.');
            var integerPart = point < 0 ? digits : digits.Substring(0, point);
            var fractionPart = point < 0 ? string.Empty : digits.Substring(point);

            if (integerPart.Length > maxIntegerDigits)
                integerPart = integerPart.Substring(integerPart.Length - Math.Max(0, maxIntegerDigits));

            return sign + integerPart + fractionPart;
        }
    }
}
