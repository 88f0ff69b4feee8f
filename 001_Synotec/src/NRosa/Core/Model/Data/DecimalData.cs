using System;
using System.Globalization;
using Synotec.Common.Utils;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A decimal answer (a double). Shown in the user's culture; stored in the invariant one.
    /// </summary>
    public class DecimalData : IAnswerData
    {
        private double _value;

        public DecimalData(double v)
        {
            _value = v;
        }

        /// <summary>
        /// Reads text typed by the user: in the user's culture first, then in the invariant one.
        /// Thousands separators are not accepted. Throws FormatException when neither reads it.
        /// </summary>
        public static DecimalData ParseCultureSpecificText(string s)
        {
            string text = s?.Trim();
            if (double.TryParse(text, NumberStyles.Float, SharedUtils.CurrentCulture, out double d) ||
                double.TryParse(text, NumberStyles.Float, SharedUtils.FormatCulture, out d))
            {
                return new DecimalData(d);
            }
            throw new FormatException("Not a decimal number: '" + s + "'");
        }

        public object Value
        {
            get { return _value; }
            set { _value = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        }

        public string GetDisplayText()
        {
            return _value.ToString(SharedUtils.CurrentCulture);
        }

        public object UnPack()
        {
            return _value;
        }
    }
}
