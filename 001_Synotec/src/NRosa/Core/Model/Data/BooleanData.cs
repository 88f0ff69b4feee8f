/*
 * Holds one true/false answer as a bool; Value's setter converts whatever it is given, and
 * GetDisplayText and UnPack both read the same stored field.
 */
using System;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A true/false answer.
    /// </summary>
    public class BooleanData : IAnswerData
    {
        private bool _value;

        public BooleanData(bool v)
        {
            _value = v;
        }

        public object Value
        {
            get { return _value; }
            // Convert.ToBoolean accepts a bool, "true"/"false" text in any case, or a number
            // (nonzero is true); null gives false, and other text such as "yes" throws
            // FormatException.
            set { _value = Convert.ToBoolean(value); }
        }

        public string GetDisplayText()
        {
            // Lowercase literals are used here, because bool.ToString() would give "True" or
            // "False".
            return _value ? "true" : "false";
        }

        public object UnPack()
        {
            return _value;
        }
    }
}
