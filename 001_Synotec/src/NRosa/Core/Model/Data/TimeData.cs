using System;
using Synotec.Common.Utils;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A time-of-day answer: Value is a boxed DateTime on DateUtils.IrrelevantDateTime's day, so
    /// formulas read it as minutes since midnight.
    /// </summary>
    public class TimeData : IAnswerData
    {
        /// <summary>
        /// .NET format of the displayed time, for every form (FormLoader sets it per load).
        /// </summary>
        public static string DisplayFormat;

        private DateTime _value;

        public TimeData(DateTime v)
        {
            _value = ToTimeOfDay(v);
        }

        private static DateTime ToTimeOfDay(DateTime v)
        {
            DateTime day = DateUtils.IrrelevantDateTime;
            return new DateTime(day.Year, day.Month, day.Day, v.Hour, v.Minute, v.Second, v.Millisecond, v.Kind);
        }

        public object Value
        {
            get { return _value; }
            set { _value = ToTimeOfDay((DateTime)value); }
        }

        public string GetDisplayText()
        {
            return _value.ToString(DisplayFormat ?? "HH:mm", SharedUtils.CurrentCulture);
        }

        public object UnPack()
        {
            return _value;
        }
    }
}
