using System;

namespace Synotec.Common
{
    /// <summary>
    /// The app's clock: every reading of the current time goes through here.
    /// </summary>
    public static class CoreTime
    {
        public static DateTime UtcNow => DateTime.UtcNow;

        public static DateTime Now => DateTime.Now;

        /// <summary>
        /// Local time of a stored UTC value. A value with no kind is taken as UTC; a local value is
        /// returned as it is.
        /// </summary>
        public static DateTime ToLocalTime(DateTime utcTime)
        {
            if (utcTime.Kind == DateTimeKind.Local)
                return utcTime;

            return DateTime.SpecifyKind(utcTime, DateTimeKind.Utc).ToLocalTime();
        }
    }
}
