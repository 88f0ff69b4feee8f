using System.Globalization;
using System.Text;
using Android.Text;

namespace SyneLix.Utils
{
    /// <summary>
    /// Keeps an edit box to a number: an optional leading minus, digits and at most DecimalPlaces
    /// digits after one decimal separator. Typed characters that would break the number are
    /// dropped, e.g. with 2 places "12.345" is kept as "12.34".
    /// </summary>
    public class InputFilterNumeric : Java.Lang.Object, IInputFilter
    {
        /// <summary>
        /// No limit on the digits after the separator.
        /// </summary>
        public const int AnyDecimalPlaces = -1;

        public int DecimalPlaces { get; }

        public InputFilterNumeric(int decimalPlaces)
        {
            DecimalPlaces = decimalPlaces;
        }

        public Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            var inserted = source?.ToString() ?? string.Empty;
            inserted = inserted.Substring(start, end - start);
            var existing = dest?.ToString() ?? string.Empty;
            var before = existing.Substring(0, System.Math.Min(dstart, existing.Length));
            var after = dend < existing.Length ? existing.Substring(dend) : string.Empty;

            var kept = new StringBuilder();
            foreach (var c in inserted)
            {
                if (IsNumber(before + kept + c + after))
                    kept.Append(c);
            }
            return kept.Length == inserted.Length ? null : new Java.Lang.String(kept.ToString());
        }

        /// <summary>
        /// True for what can still grow into a number: "", "-", "12", "-1.", "0.25".
        /// </summary>
        private bool IsNumber(string text)
        {
            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            var i = 0;
            if (i < text.Length && text[i] == '-')
                i++;
            while (i < text.Length && char.IsDigit(text[i]))
                i++;
            if (i == text.Length)
                return true;
            if (DecimalPlaces == 0 || (text[i] != '.' && !text.Substring(i).StartsWith(separator)))
                return false;
            i += text[i] == '.' ? 1 : separator.Length;
            var decimals = 0;
            while (i < text.Length && char.IsDigit(text[i]))
            {
                i++;
                decimals++;
            }
            return i == text.Length && (DecimalPlaces < 0 || decimals <= DecimalPlaces);
        }
    }
}
