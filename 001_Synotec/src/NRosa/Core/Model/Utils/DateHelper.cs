/*
 * Converts DateTime values to and from ISO 8601-style text. Formatting joins yyyy-mm-dd and
 * hh:mm:ss pieces built with IntPad and, for local times, adds an offset. ParseDateTime splits at
 * the first 'T' or space and passes the halves to ParseDate and ParseTime. ParseTime strips any
 * zone suffix, calls ParseRawTime, which puts the time on DateUtils.IrrelevantDateTime, and then
 * shifts it by the zone. A null result means the text could not be read, while XPathException
 * reports a layout error.
 */
using System;
using System.Collections.Generic;
using NRosa.Xpath;
using System.Globalization;
using Synotec.Common;
using Synotec.Common.Utils;

namespace NRosa.Core.Model.Utils
{
    public class DateHelper
    {
        /// <summary>
        /// Shared static state: when this is set, ParseDate uses it for every date that has no
        /// format argument. A mismatch then throws XPathException instead of trying the hyphen
        /// layouts.
        /// </summary>
        public static string ProviderDateFormat;

        private const String TDELIM = "T";
        private const String SDELIM = " ";
        private const char HDELIM = '-';
        private const char PDELIM = '+';
        private const char CDELIM = ':';

        public static string To8601DateTime(DateTime d)
        {
            return To8601Date(d) + TDELIM + To8601Time(d);
        }
        /**
	     * Converts the given date to a string in yyyy-mm-dd format.
	     */
        public static string To8601Date(DateTime d)
        {
            // The year is not padded, so years below 1000 give fewer than four digits.
            return d.Year + "-" + IntPad(d.Month, 2) + "-" + IntPad(d.Day, 2);
        }

        /**
	     * Converts the time of the given date to a string in hh:mm:ss format.
	     */
        public static string To8601Time(DateTime d)
        {
            String time = IntPad(d.Hour, 2) + ":" + IntPad(d.Minute, 2) + ":" + IntPad(d.Second, 2);
            if (d.Kind == DateTimeKind.Local)
            {
                // The offset comes from CoreTime.Now minus CoreTime.UtcNow at the time of the
                // call, not from d. Ceiling rounds the difference up to whole minutes.
                int diff = (int)Math.Ceiling((CoreTime.Now - CoreTime.UtcNow).TotalMinutes);
                int sgn = Math.Abs(diff);
                // Example: diff -330 gives sgn 330, so the text is "-05:30". A diff of 0 fails the
                // diff > 0 test and gives "-00:00".
                time += (diff > 0 ? PDELIM : HDELIM) + IntPad((sgn / 60), 2) + CDELIM + IntPad((sgn % 60), 2);
            }
            else time += "Z";
            return time;
        }

        public static string Format(DateTime d, string format)
        {
            return d.ToString(format, SharedUtils.FormatCulture);
        }

        /**
	     * Converts a string to a Date.
	     * value must be formatted as yyyy-mm-dd with an optional Thh:mm:ss[(+|-)gh:gm]?
	     * 
	     * Invalid Time Zones are simply ignored at the moment
	     */
        public static DateTime? ParseDateTime(string str, string format = null)
        {
            // If we have an ISO 8601 Date time then we need to split it then send it to the appropriate parsers
            // and then send it back through the setTime part. If we just have a regular date then we
            // just send it to the raw date parser and return that.
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            DateTime temp;
            // An explicit format is used only when it matches the whole string. Otherwise parsing
            // falls through to the split below.
            if (SharedUtils.HasValue(format) && DateTime.TryParseExact(str, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out temp))
            {
                return temp;
            }
            DateTime? date = null;
            DateTime? time = null;
            // 'T' is searched first, so a space splits the string only when there is no 'T'.
            int ind = str.IndexOf(TDELIM);
            if (ind == -1)
            {
                ind = str.IndexOf(SDELIM);
            }
            if (ind != -1)
            {
                // The format argument is not passed on here. The date half therefore goes through
                // ProviderDateFormat or the hyphen layouts.
                date = ParseDate(str.Substring(0, ind));
                time = ParseTime(str.Substring(ind + 1));
                if (!date.HasValue || !time.HasValue)
                {
                    return null;
                }
                // Any zone shift from ParseTime is already in the time fields, and a day rollover
                // shows as a change from the placeholder date, which is applied to the day here.
                return new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, time.Value.Hour, time.Value.Minute, time.Value.Second, time.Value.Millisecond).AddDays((time.Value.Date - DateUtils.IrrelevantDateTime.Date).Days);
            }
            else
            {
                date = ParseDate(str);
                if (!date.HasValue)
                {
                    return null;
                }
                // Rebuilding the value keeps only the day, so a date-only string becomes midnight
                // with Kind Unspecified.
                return new DateTime(date.Value.Year, date.Value.Month, date.Value.Day);
            }
        }

        /**
	     * Converts a string to a Date.
	     * 
	     * value must be formatted as yyyy-mm-dd.
	     */
        public static DateTime? ParseDate(string dateStr, string format = null)
        {
            if (string.IsNullOrEmpty(dateStr))
            {
                return null;
            }
            DateTime temp;
            if (SharedUtils.HasValue(format) && DateTime.TryParseExact(dateStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out temp))
            {
                return temp;
            }
            else if (ProviderDateFormat != null)
            {
                // On this path any parse failure becomes XPathException, so it never returns null
                // and never tries the other layouts.
                try
                {
                    return DateTime.ParseExact(dateStr, ProviderDateFormat, CultureInfo.InvariantCulture);
                }
                catch
                {
                    throw new XPathException("Invalid date value: '" + dateStr + "'\nFormat must be '" + ProviderDateFormat + "'");
                }
            }
            // Empty pieces are kept, so an input with two hyphens in a row has four parts and
            // returns null.
            List<string> split = Split(dateStr.Trim(), HDELIM, false);
            if (split.Count != 3)
            {
                return null;
            }
            // A trailing time is cut off the third part. With a 'T', only the first two characters
            // are kept, so "05T10:00" becomes "05". Without a 'T', the part is cut at its first
            // space.
            if (split[2].IndexOf(TDELIM) > -1)
            {
                split[2] = SharedUtils.SubstringSafe(split[2], 0, 2);
            }
            else
            {
                int spcIndex = split[2].IndexOf(SDELIM);
                if (spcIndex > -1)
                {
                    split[2] = SharedUtils.SubstringSafe(split[2], 0, spcIndex);
                }
            }
            try
            {
                // Year-month-day is tried first. A non-numeric part (FormatException), an
                // impossible date (ArgumentException), or a year under 1000 caught by the broad
                // catch all lead to the day-month-year attempt. For example, a first part of 15
                // builds a date in year 15, fails the year check, and is then retried with the
                // third part as the year.
                int n1 = Convert.ToInt32(split[0]);
                int n2 = Convert.ToInt32(split[1]);
                int n3 = Convert.ToInt32(split[2]);
                var testdate = new DateTime(n1, n2, n3);
                if (testdate.Year < 1000) // Throw exception if year is <= 3 digits
                {
                    throw new XPathException("Invalid date value: '" + dateStr + "'\nYear must be > 1000");
                }
                return testdate;
            }
            catch (Exception)
            {
                try
                {
                    // In the second attempt an impossible date returns null and a non-numeric part
                    // throws XPathException. A part too large for int raises OverflowException,
                    // which neither catch here handles.
                    var testdate = new DateTime(Convert.ToInt32(split[2]), Convert.ToInt32(split[1]), Convert.ToInt32(split[0]));// Convert Day-Month-Year style date to Year-Month-Day
                    if (testdate.Year < 1000) // Throw exception if year is <= 3 digits
                    {
                        throw new XPathException("Invalid date value: '" + dateStr + "'\nYear must be > 1000");
                    }
                    return testdate;
                }
                catch (ArgumentException)
                {
                    return null;
                }
                catch (FormatException)
                {
                    throw new XPathException("Invalid date value: '" + dateStr + "'\nFormat must be YYYY-MM-DD or DD-MM-YYYY");
                }

            }
        }

        public static DateTime? ParseTime(String timeStr)
        {
            if (string.IsNullOrEmpty(timeStr))
            {
                return null;
            }
            int hTZ = 0;
            int mTZ = 0;
            DateTime? ret;
            /* strip TZ descriptors and deal w/them */
            if (timeStr[timeStr.Length - 1] == 'Z')
            {
                timeStr = timeStr.Substring(0, timeStr.Length - 1);
            }
            else if (timeStr.IndexOf(PDELIM) != -1 || timeStr.IndexOf(HDELIM) != -1)
            {
                //break off the time zone components and save them
                List<string> split = Split(timeStr, PDELIM, false);
                // The sign is inverted to convert local time to GMT. "10:00:00+02:00" gives hTZ
                // -2, so the result is 08:00. "10:00-05:30" gives hTZ 5 and mTZ 30, so the result
                // is 15:30.
                int tzSign = -1;
                if (split.Count <= 1)
                {
                    split = Split(timeStr, HDELIM, false);
                    tzSign = 1;
                }

                timeStr = split[0];
                string tz = split[1];
                string hTZStr = tz;
                if (tz.IndexOf(CDELIM) != -1)
                {
                    List<string> splitTz = Split(tz, CDELIM, false);
                    hTZStr = splitTz[0];
                    // A non-numeric zone part throws FormatException out of this method, because
                    // nothing here catches it.
                    mTZ = Convert.ToInt32(splitTz[1]) * tzSign;
                }
                hTZ = Convert.ToInt32(hTZStr) * tzSign;
            }

            ret = ParseRawTime(timeStr);
            if (!ret.HasValue)
            {
                return null;
            }
            //normalize time to GMT time zone
            if (hTZ == 0 && mTZ == 0) return ret;
            // The shift is applied to the placeholder date, so crossing midnight moves to the next
            // or previous day. For example, 23:00-02:00 becomes 01:00 on the following day, and
            // ParseDateTime reads that change as a day offset.
            DateTime normalized = ret.Value;
            //could raise the day by 1 or lower it by 1 if the TZ offset rolls over
            //the day boundary. since we're only storing 'time', doesn't matter yet.
            normalized = normalized.AddHours(hTZ);
            normalized = normalized.AddMinutes(mTZ);

            return normalized;
        }

        private static DateTime? ParseRawTime(String timeStr)
        {
            if (string.IsNullOrEmpty(timeStr))
            {
                return null;
            }
            // Both "hh:mm" and "hh:mm:ss" are accepted. With two parts, seconds and milliseconds
            // stay 0.
            List<string> split = Split(timeStr, CDELIM, false);
            if (split.Count != 2 && split.Count != 3)
            {
                return null;
            }
            try
            {
                int n1 = Convert.ToInt32(split[0]);
                int n2 = Convert.ToInt32(split[1]);
                int n3 = 0;
                int ms = 0;
                if (split.Count == 3)
                {
                    String seconds = split[2];
                    int i = 0;
                    // Scanning stops at the first character that is neither a digit nor '.'.
                    // "07.5abc" is cut to "07.5", which gives 7 seconds and 500 ms.
                    for (; i < seconds.Length; i++)
                    {
                        char c = seconds[i];
                        if (Char.IsDigit(c) || c == '.')
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    seconds = seconds.Substring(0, i);
                    // An empty seconds part, as in "10:30:", makes double.Parse throw
                    // FormatException, which is reported below as XPathException.
                    double d = double.Parse(seconds, SharedUtils.FormatCulture);
                    n3 = (int)(d);
                    // Seconds outside 0-59 are set to 0, but ms is still computed from the
                    // original value. For example, 75 gives ms 75000, the DateTime constructor
                    // then throws ArgumentException, and the method returns null.
                    n3 = n3 > 59 || n3 < 0 ? 0 : n3;
                    ms = (int)(1000 * (d - n3));
                }
                // "24:00:00" is read as 00:00 on the same placeholder day.
                if (n1 == 24 && n2 == 0 && n3 == 0)
                {
                    n1 = 0;
                }
                // The fixed placeholder date lets ParseDateTime detect a day rollover caused by
                // the zone shift.
                return new DateTime(DateUtils.IrrelevantDateTime.Year, DateUtils.IrrelevantDateTime.Month, DateUtils.IrrelevantDateTime.Day, n1, n2, n3, ms);
            }
            catch (System.ArgumentException)
            {
                // An hour or minute out of range returns null, while non-numeric text throws
                // XPathException.
                return null;
            }
            catch (FormatException)
            {
                throw new XPathException("Invalid time value: '" + timeStr + "'\nFormat must be hh:mm:ss");
            }
        }

        public static DateTime? GetDate(int year, int month, int day)
        {
            try
            {
                // An impossible date, such as month 13, returns null instead of throwing.
                return new DateTime(year, month, day);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static DateTime RoundDate(DateTime d)
        {
            // Drops the time of day. The result has Kind Unspecified.
            return GetDate(d.Year, d.Month, d.Day).Value;
        }

        public static DateTime DateAdd(DateTime d, int n)
        {
            // The time is cut to midnight before the days are added, and a negative n moves
            // backwards.
            d = RoundDate(d);
            return d.AddDays(n);
        }

        /// <summary>
        /// The string is split on a single character, and empty pieces are kept unless
        /// combineMultipleDelimiters is true. The list always has at least one item, so "a::b"
        /// gives "a", "", "b", and text without the delimiter gives one item.
        /// </summary>
        public static List<string> Split(string str, char delimiter, bool combineMultipleDelimiters)
        {
            List<string> ret = new List<string>();
            int loc = str.IndexOf(delimiter);
            while (loc >= 0)
            {
                ret.Add(str.Substring(0, loc));
                str = str.Substring(loc + 1);
                loc = str.IndexOf(delimiter);
            }
            ret.Add(str);
            if (combineMultipleDelimiters)
            {
                for (int i = 0; i < ret.Count; ++i)
                {
                    if (ret[i].Length == 0)
                    {
                        ret.RemoveAt(i);
                        // After a removal, the index steps back so that the item moved into slot i
                        // is also checked.
                        i -= 1;
                    }
                }
            }
            return ret;
        }

        public static string IntPad(int n, int pad)
        {
            // Zeros are added on the left until the length reaches pad, and nothing is cut:
            // IntPad(7, 2) gives "07", and IntPad(123, 2) stays "123".
            String st = n.ToString();
            while (st.Length < pad)
            {
                st = "0" + st;
            }
            return st;
        }
    }
}
