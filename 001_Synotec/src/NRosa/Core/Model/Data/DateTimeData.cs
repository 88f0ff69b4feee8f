using System;
using Synotec.Common;
using Synotec.Common.Utils;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A date and time answer: Value is a boxed DateTime. A local value is the user's clock time;
    /// any other kind is taken as UTC (that is how a saved answer comes back), as the date-time
    /// widget does.
    /// </summary>
    public class DateTimeData : IAnswerData
    {
        /// <summary>
        /// .NET format of the displayed date and time, for every form (FormLoader sets it per
        /// load).
        /// </summary>
        public static string DisplayFormat;

        private DateTime _value;

        public DateTimeData(DateTime v)
        {
            _value = v;
        }

        public object Value
        {
            get { return _value; }
            set { _value = (DateTime)value; }
        }

        /// <summary>
        /// The local date and time in DisplayFormat.
        /// </summary>
        public string GetDisplayText()
        {
            return CoreTime.ToLocalTime(_value).ToString(DisplayFormat ?? "dd-MM-yyyy HH:mm", SharedUtils.CurrentCulture);
        }

        public object UnPack()
        {
            return _value;
        }
    }
}
