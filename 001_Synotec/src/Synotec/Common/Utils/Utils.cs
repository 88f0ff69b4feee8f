/*
 * Provides DateTime helpers and hex colour helpers. DateUtils reads the current time from
 * CoreTime.UtcNow and holds readonly boundary instants that its clamping and checks use; it also
 * compares dates at day to millisecond granularity, shifts by fixed minute offsets and formats
 * ISO-style strings. ColorUtils parses six-digit hex text into RGB doubles on a 0–255 scale,
 * converts between RGB and HSB, and derives brightness, gray and complementary colours. Most
 * colour helpers go through ToRGB, so their input needs at least six hex digits once any '#' is
 * removed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using ServiceStack;

namespace Synotec.Common.Utils {
    public static class DateUtils {
        public static readonly DateTime EndOfTime = new DateTime(2049, 12, 1, 0, 0, 1, DateTimeKind.Utc);
        /// <summary>
        /// HasHappened treats anything at or before this instant as not having happened.
        /// </summary>
        public static readonly DateTime SystemStart = new DateTime(2012, 1, 1, 0, 0, 1, DateTimeKind.Utc);
        /// <summary>
        /// NormaliseSSDateToUTC and NormaliseLastUpdated use this as the floor that early values
        /// are clamped to.
        /// </summary>
        public static readonly DateTime LongAgo = new DateTime(1990, 1, 1, 0, 0, 1, DateTimeKind.Utc);
        public static readonly DateTime Never = new DateTime(1981, 1, 1, 0, 0, 1, DateTimeKind.Utc);
        public static readonly DateTime IrrelevantDateTime = new DateTime(1980, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);

        //not for billing; used to identify the month 
        public static DateTime FirstOfThisMonthUTC() {
            return CoreTime.UtcNow.ToFirstOfMonthUTC();
        }

        /// <summary>
        /// Reads Year and Month as stored and labels the result UTC without converting, so a Local
        /// value keeps its local month.
        /// </summary>
        public static DateTime ToFirstOfMonthUTC(this DateTime utcNow) {
            return FirstOfMonthUTC(utcNow.Year, utcNow.Month);
        }

        public static DateTime FirstOfMonthUTC(int year, int month) {
            return new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// True only when the time is after SystemStart and at least olderThanSecs in the past;
        /// with olderThanSecs 60, a time 30 seconds ago gives false.
        /// </summary>
        public static bool HasHappened(this DateTime utcTime, int olderThanSecs = 0) {
            return utcTime > SystemStart && utcTime <= CoreTime.UtcNow.AddSeconds(-olderThanSecs);
        }

        /// <summary>
        /// Compares calendar fields as stored, with no UTC conversion, so a Local and a Utc value
        /// with the same fields match unless checkKind is set.
        /// </summary>
        public static bool EqualsToTheDay(this DateTime date1, DateTime date2, bool checkKind = false) {
            return (!checkKind || date1.Kind == date2.Kind)
                   && date1.Year == date2.Year && date1.Month == date2.Month && date1.Day == date2.Day;
        }

        public static bool EqualsToTheMinute(this DateTime date1, DateTime date2, bool checkKind = false) {
            return EqualsToTheDay(date1, date2, checkKind) && date1.Hour == date2.Hour && date1.Minute == date2.Minute;
        }

        public static bool EqualsToTheSecond(this DateTime date1, DateTime date2, bool checkKind = false) {
            return EqualsToTheMinute(date1, date2, checkKind) && date1.Second == date2.Second;
        }

        public static bool EqualsToTheMillisecond(this DateTime date1, DateTime date2, bool checkKind = false) {
            return EqualsToTheSecond(date1, date2, checkKind) && date1.Millisecond == date2.Millisecond;
        }

        /// <summary>
        /// These four comparisons use only the Date part, so differing times within one day never
        /// affect the result.
        /// </summary>
        public static bool GreaterThanToTheDay(this DateTime date1, DateTime date2, bool checkKind = false) {
            return (!checkKind || date1.Kind == date2.Kind) && date1.Date > date2.Date;
        }

        public static bool GreaterThanOrEqualToTheDay(this DateTime date1, DateTime date2, bool checkKind = false) {
            return (!checkKind || date1.Kind == date2.Kind) && date1.Date >= date2.Date;
        }

        public static bool LessThanToTheDay(this DateTime date1, DateTime date2, bool checkKind = false) {
            return (!checkKind || date1.Kind == date2.Kind) && date1.Date < date2.Date;
        }

        public static bool LessThanOrEqualToTheDay(this DateTime date1, DateTime date2, bool checkKind = false) {
            return (!checkKind || date1.Kind == date2.Kind) && date1.Date <= date2.Date;
        }

        /// <summary>
        /// Truncates to whole milliseconds: ticks 12,345,678 lose 12,345,678 % 10,000 = 5,678 and
        /// become 12,340,000.
        /// </summary>
        public static long SafeTicks(this DateTime dt) {
            //must match the accuracy of sql (3 decimals)
            return dt.AddTicks((-dt.Ticks % TimeSpan.TicksPerMillisecond)).Ticks;
        }

        [return: NotNullIfNotNull(nameof(lastUpdated))]
        public static DateTime NormaliseLastUpdated(this DateTime lastUpdated) {
            // Relabels the value as UTC without shifting it, then caps future values at the
            // current time and floors anything at or before LongAgo to LongAgo.
            lastUpdated = DateTime.SpecifyKind(lastUpdated, DateTimeKind.Utc); 
            if (lastUpdated > CoreTime.UtcNow)
                lastUpdated = CoreTime.UtcNow;
            if (lastUpdated > LongAgo)
                lastUpdated = lastUpdated.AddHours(-14);       //some issues with the postgres time to c#
            else
                lastUpdated = LongAgo;
            
            return lastUpdated;
        }

        [return: NotNullIfNotNull(nameof(requestVal))]
        public static DateTime NormaliseSSDateToUTC(this DateTime requestVal) {
            // Clamping runs before the kind checks, so out-of-range input returns the bound
            // constant whatever its Kind.
            if (requestVal <= LongAgo)
                return LongAgo;
            if (requestVal >= EndOfTime)
                return EndOfTime;
            
            // An Unspecified value is assumed to already be UTC and is only relabelled, not
            // shifted, while a Local value is converted.
            if (requestVal.Kind == DateTimeKind.Unspecified) {
                return DateTime.SpecifyKind(requestVal, DateTimeKind.Utc);
            }

            if (requestVal.Kind == DateTimeKind.Local) {
                return requestVal.ToUniversalTime();
            }

            return requestVal;
        }
        
        /// <summary>
        /// Converts any DateTime to an ETag. Drops msecs, returns whole seconds as a string. So "lastmodified" dates with msecs and without will match.
        /// </summary>
        public static string AsETag(this DateTime dt) {
            // Whole seconds since DateTime.MinValue, truncated by the cast; Kind is ignored, so
            // equal ticks give equal tags.
            return ((long) new TimeSpan(dt.Ticks).TotalSeconds).ToString();
        }

        /// <summary>
        /// Explicitly assuming a date time that is UTC as if it were a local time in certain time zone and converts to UTC time.
        /// </summary>
        public static DateTime FromTimeZoneTime(this DateTime dateTimeToOffset, double timeZoneOffSet) {
            dateTimeToOffset = DateTime.SpecifyKind(dateTimeToOffset, DateTimeKind.Utc);
            // Values in year 1, such as default(DateTime), are returned untouched so an offset
            // cannot push them below DateTime.MinValue, which would throw.
            if (dateTimeToOffset.Year == 1) {
                return dateTimeToOffset;
            }
            // The offset is in minutes east of UTC: with 120, a 10:00 input gives 08:00 UTC.
            return dateTimeToOffset.AddMinutes(-1 * timeZoneOffSet); //no dst for the moment
        }

        /// <summary>
        /// Explicitly converting a UTC local time to a time in certain time zone.
        /// </summary>
        public static DateTime ToTimeZoneTime(this DateTime dateTimeToOffset, double timeZoneOffSet) {
            // Labels the result Local and adds the offset in minutes, so with 120, 08:00 becomes
            // 10:00; year 1 values are left as they are.
            dateTimeToOffset = DateTime.SpecifyKind(dateTimeToOffset, DateTimeKind.Local);
            if (dateTimeToOffset.Year == 1) {
                return dateTimeToOffset;
            }
            return dateTimeToOffset.AddMinutes(timeZoneOffSet); //no dst for the moment
        }

        public static int GetTimeZoneOffsetMinutes(this TimeZoneInfo tz) {
            // Uses the offset in force at the current instant, so a zone with daylight saving
            // gives different results across the year; a +05:30 zone gives 330.
            var utcNow = CoreTime.UtcNow;
            var dto = new DateTimeOffset(utcNow, TimeSpan.Zero);
            return (int) dto.ToOffset(tz.GetUtcOffset(dto)).Offset.TotalMinutes;
        }

        public static DateTime FromISO8601String(this string utcTime) {
            // Accepts only this exact pattern, including the T and the trailing Z, and throws on
            // anything else.
            return DateTime.ParseExact(utcTime, "yyyy-MM-ddTHH:mm:ssZ", null, DateTimeStyles.RoundtripKind);
        }
        
        public static string ToISO8601DateTime(this DateTime utcTime) {
            // The Z is written literally and the value is not converted, so the caller must pass a
            // UTC time.
            return utcTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        public static string ToISO8601Time(this DateTime utcTime) {
            return utcTime.ToString("HH:mm:ss"); 
        }

        public static string ToISO8601Date(this DateTime utcTime) {
            return utcTime.ToString("yyyy-MM-dd");
        }
        

        /// <summary>
        /// Returns number of secs between two dates
        /// </summary>
        public static double? GetDurationInSec(DateTime date1, DateTime date2) {
            var span = date2 - date1;
            return span.TotalSeconds;
        } 
        
        public static DateTime StartOfDay(this DateTime theDate) {
            return theDate.Date;
        }

        /// <summary>
        /// Adds one day to midnight and steps back one tick, keeping the input's Kind.
        /// </summary>
        public static DateTime EndOfDay(this DateTime theDate) {
            var result = theDate.Date;
            result = result.AddDays(1);
            // The result is the last tick of the same day, so every time of the day falls at or
            // before it.
            result = result.AddTicks(-1);
            return result;
        }

        public static DateTime StartOfWeek(this DateTime dt, DayOfWeek dayToBeConsideredStartOfWeek = DayOfWeek.Sunday) {
            // Days since the chosen start day, wrapped into 0–6: for a Sunday with a Monday start,
            // 0 - 1 = -1 becomes 6, so it steps back six days.
            var diff = dt.DayOfWeek - dayToBeConsideredStartOfWeek;
            if (diff < 0)
                diff += 7;
            return dt.AddDays(-1 * diff).Date;
        }

        public static DateTime CombineDateAndTime(DateTime datePart, DateTime timePart) {
            // The result takes its Kind from datePart, and timePart contributes only its time of
            // day.
            return datePart.Date.Add(timePart.TimeOfDay);
        }

        public static DateTime TrimToSeconds(this DateTime dt) {
            // These trims keep the Kind and drop all smaller units, including sub-millisecond
            // ticks.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0, dt.Kind);
        }

        public static DateTime TrimToMinutes(this DateTime dt) {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, 0, dt.Kind);
        }

        public static DateTime TrimToHours(this DateTime dt) {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0, dt.Kind);
        }
    }

    public static class ColorUtils {
        [return: NotNullIfNotNull(nameof(hexString))]
        public static string? NormaliseColorHex(this string? hexString) {
            if (!SharedUtils.HasValue(hexString) || hexString.FastEqualsIgnoreCase("transparent"))
                return null;
            
            var dbColour = (hexString.StartsWith("#")) ? hexString.Substring(1) : hexString;
            if (dbColour.Length == 3)
                dbColour = $"{dbColour[0]}{dbColour[0]}{dbColour[1]}{dbColour[1]}{dbColour[2]}{dbColour[2]}";
            return dbColour.ToLowerSafe();
        }

        public static string GetColorForFileType(this string filename, string defaultColor) {
            // Image and video checks come first, so their colours win over any extension match
            // below.
            if (filename.IsImageFile())
                return "#ffb300";
            if (filename.IsVideoFile())
                return "#f76e00";

            // The extension is extracted before the query string is stripped, then compared in
            // lowercase.
            var ext = Path.GetExtension(filename).Replace(".", string.Empty).ToLowerSafe().StripQueryString();
            if (ext == "pdf")
                return "#d9261c";
            if (ext == "doc" || ext == "docx")
                return "#2a5596";
            if (ext == "xls" || ext == "xlsx")
                return "#1d6e42";

            return defaultColor;
        }

        public static string ToGray(this string? rgbHex) {
            var color = ToRGB(rgbHex);
            // Weighted luma with each term truncated separately: "#ff0000" gives 255 × 0.299 =
            // 76.245, so 76, and the result is "#4C4C4C".
            int avg = (int) (color.R * 0.299) + (int) (color.G * 0.587) + (int) (color.B * 0.114);
            var gray = new RGB(avg, avg, avg);
            return gray.ToString();
        }

        /// <summary>
        /// Holds channels as doubles on a 0–255 scale, and HSB.B uses the same scale.
        /// </summary>
        public struct RGB {
            public double R;
            public double G;
            public double B;

            public RGB(double r, double g, double b) {
                this.R = r;
                this.G = g;
                this.B = b;
            }

            public int PerceivedBrightness() {
                // Square root of weighted squared channels, so white gives 255 and mid gray
                // (128,128,128) gives 128.
                return (int) Math.Sqrt(
                (R * R * .299) +
                (G * G * .587) +
                (B * B * .114));
            }

            public HSB ConvertToHSB() {
                double iR = R;
                double iG = this.G;
                double iB = B;

                double iMax = System.Math.Max(iR, System.Math.Max(iG, iB));
                double iMin = System.Math.Min(iR, System.Math.Min(iG, iB));
                double iDelta = iMax - iMin;
                double iH = 0F;

                // Hue sector follows the largest channel; a zero delta means gray, which keeps hue
                // 0 and saturation 0.
                if (iDelta != 0) {
                    if (iMax == iR) {
                        iH = (iG - iB) / iDelta;
                    } else if (iMax == iG) {
                        iH = ((iB - iR) / iDelta) + 2f;
                    } else {
                        // For blue (0,0,255), this gives (0 - 0)/255 + 4 = 4, which becomes hue
                        // 240.
                        iH = ((iR - iG) / iDelta) + 4f;
                    }
                }

                double fHue = iH * 60F;
                if (fHue < 0.0f) {
                    fHue += 360.0f;
                }

                // Brightness is the largest channel on the 0–255 scale, not a 0–1 fraction.
                double fBrightness = iMax;
                double fSaturation = 0.0f;
                if (iDelta != 0) {
                    fSaturation = iDelta / iMax;
                }

                return new HSB() { H = fHue, S = fSaturation, B = fBrightness };
            }

            public override string ToString() {
                // Each channel is truncated to a byte and written as two uppercase hex digits.
                return "#" + ((byte) this.R).ToString("X2") + ((byte) this.G).ToString("X2") + ((byte) this.B).ToString("X2");
            }
        }
        
        public struct HSB {
            public double H;
            public double S;
            public double B;

            public RGB ConvertToRGB() {
                double h = this.H;
                double s = this.S;
                double v = this.B;

                double chroma, h2, x, r, g, b;
                chroma = s * v;
                h2 = h / 60;
                // x is the second-largest component within the 60-degree sector: with H 180, S 1
                // and B 255, chroma and x are both 255.
                x = chroma * (1 - Math.Abs(h2 % 2 - 1));
                r = 0;
                g = 0;
                b = 0;

                // A hue outside 0–360 matches no sector and leaves r, g and b at 0, so only m
                // remains.
                if (h2 >= 0 && h2 < 1) {
                    r = chroma;
                    g = x;
                } else if (h2 >= 1 && h2 < 2) {
                    r = x;
                    g = chroma;
                } else if (h2 >= 2 && h2 < 3) {
                    g = chroma;
                    b = x;
                } else if (h2 >= 3 && h2 < 4) {
                    g = x;
                    b = chroma;
                } else if (h2 >= 4 && h2 < 5) {
                    r = x;
                    b = chroma;
                } else if (h2 >= 5 && h2 <= 6) {
                    r = chroma;
                    b = x;
                }

                double m = v - chroma;
                // m lifts all channels to the brightness floor: with H 180, S 1 and B 255, the
                // result is (0,255,255).
                return new RGB() { R = r + m, G = g + m, B = b + m };
            }
        }

        public static bool IsLightColor(this string rgbHex) {
            // The brightness must exceed 165; mid gray at 128 counts as dark.
            return ColorUtils.ToRGB(rgbHex).PerceivedBrightness() > 165;
        }

        public static RGB ToRGB(this string? rgbHex) {
            // Every '#' is removed and only the first six characters are read as hex pairs, so a
            // shorter string throws and three-digit shorthand must first be expanded, for example
            // with NormaliseColorHex.
            rgbHex = rgbHex.Replace("#", string.Empty);
            
            return new RGB() {
                R = (byte) Convert.ToUInt32(rgbHex.Substring(0, 2), 16),
                G = (byte) Convert.ToUInt32(rgbHex.Substring(2, 2), 16),
                B = (byte) Convert.ToUInt32(rgbHex.Substring(4, 2), 16)
            };
        }

        public static string ComplementaryColor(string rgbHex) {
            var rgb = ColorUtils.ToRGB(rgbHex);
            
            //some exceptions, we always want either a light gray/white or dark gray/black
            const double gap = 20;
            var avg = (byte)((rgb.R + rgb.G + rgb.B) / 3d);
            var r = Math.Abs(rgb.R - avg);
            var g = Math.Abs(rgb.G - avg);
            var b = Math.Abs(rgb.B - avg);
            // A colour is treated as gray when every channel is within 20 of the average; such
            // colours are replaced by one of two fixed colours chosen by that average, before the
            // hue rotation.
            if (r < gap && g < gap && b < gap) {
                //grey like so force
                if (avg < 123) {
                    //light above
                    rgb = new RGB() { R = 220, G = 230, B = 50 };
                } else {
                    //hard above
                    rgb = new RGB() { R = 255, G = 255, B = 50 };
                }
            }

            var comp = new ColorUtils.RGB() { R = rgb.R, G = rgb.G, B = rgb.B };

            //hsb conversion to adjust the hue by 180 degrees
            //not comprehensive but should work okay on mainstream colours
            var hsb = comp.ConvertToHSB();
            // Rotates hue by 180 degrees: (200,40,40) has HSB (0, 0.8, 200), becomes hue 180 and
            // converts back to (40,200,200), which is "#28C8C8".
            hsb.H = (hsb.H < 180) ? hsb.H + 180 : hsb.H - 180;
            comp = hsb.ConvertToRGB();

            // For gray (128,128,128), the fixed (255,255,50) has hue 60, rotates to 240 and ends
            // as "#3232FF".
            return comp.ToString();
        }
    }
}
