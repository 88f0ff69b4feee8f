using System;
using System.Globalization;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A whole-number answer. Value is a boxed int whenever the number fits one (so a count can be
    /// read with (int)data.Value), a boxed long otherwise.
    /// </summary>
    public class IntegerData : IAnswerData
    {
        private long _value;

        public IntegerData(long v)
        {
            _value = v;
        }

        public object Value
        {
            get { return Box(); }
            set { _value = Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        }

        private object Box()
        {
            if (_value >= int.MinValue && _value <= int.MaxValue)
            {
                return (int)_value;
            }
            return _value;
        }

        public string GetDisplayText()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        public object UnPack()
        {
            return Box();
        }
    }
}
