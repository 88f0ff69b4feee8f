using System;
using System.Globalization;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Utils;
using Synotec.Common.Utils;

namespace NRosa.Xform.Util
{
    /// <summary>
    /// Writes answers as the text stored in the instance XML, which XFormAnswerDataParser reads
    /// back: numbers in the invariant culture, booleans "1"/"0", dates "yyyy-MM-dd", times
    /// "HH:mm:ssZ" (the clock time as entered), date-times as UTC "yyyy-MM-ddTHH:mm:ssZ" (a local
    /// value is converted; other kinds already are UTC), choices by value with several joined by
    /// Delimiter, locations as GeoPointData's text.
    /// </summary>
    public class XFormAnswerDataSerializer
    {
        public const char Delimiter = '|';

        /// <summary>
        /// Null for no answer.
        /// </summary>
        public static string SerializeAnswerData(IAnswerData d)
        {
            switch (d)
            {
                case null:
                    return null;
                case IntegerData _:
                    return Convert.ToString(d.Value, CultureInfo.InvariantCulture);
                case DecimalData _:
                    return ((double)d.Value).ToString(SharedUtils.FormatCulture);
                case BooleanData _:
                    return (bool)d.Value ? "1" : "0";
                case DateData _:
                    return DateHelper.To8601Date((DateTime)d.Value);
                case TimeData _:
                    return DateHelper.To8601Time(DateTime.SpecifyKind((DateTime)d.Value, DateTimeKind.Unspecified));
                case DateTimeData _:
                {
                    var value = (DateTime)d.Value;
                    if (value.Kind == DateTimeKind.Local)
                    {
                        value = value.ToUniversalTime();
                    }
                    return DateHelper.To8601DateTime(DateTime.SpecifyKind(value, DateTimeKind.Utc));
                }
                case SelectOneData _:
                    return ((Selection)d.Value)?.GetValue();
                case SelectMultiData multi:
                    return (string)multi.UnPack();
                default:
                    // text, uncast, location and any other answer: its plain value as text
                    object plain = d.UnPack();
                    return plain == null ? null : Convert.ToString(plain, CultureInfo.InvariantCulture);
            }
        }
    }
}
