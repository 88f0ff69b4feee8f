using System;
using Synotec.Common.Utils;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A date answer: Value is a boxed DateTime at midnight.
    /// </summary>
    public class DateData : IAnswerData
    {
        /// <summary>
        /// .NET format of the displayed date, for every form (FormLoader sets it per load).
        /// </summary>
        public static string DisplayFormat;

        private DateTime _value;

        public DateData(DateTime v)
        {
            _value = v.Date;
        }

        public object Value
        {
            get { return _value; }
            set { _value = ((DateTime)value).Date; }
        }

        public string GetDisplayText()
        {
            return _value.ToString(DisplayFormat ?? "dd-MM-yyyy", SharedUtils.CurrentCulture);
        }

        public object UnPack()
        {
            return _value;
        }
    }
}
