/*
 * Converts raw answer text into typed answer objects, chosen by a numeric data-type code.
 * GetAnswerData trims the text, treats blank text as missing, and dispatches on the code to
 * string, integer, decimal, date, time, boolean, geopoint, selection or uncast wrappers, returning
 * null when parsing fails. Selection types split the text on the serializer's delimiter and
 * resolve each piece against the optional question's choices through GetSelections and
 * GetSelection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Synotec.Common.Utils;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Utils;

namespace NRosa.Xform.Util
{
    public class XFormAnswerDataParser
    {
        /// <summary>
        /// Overload with no question, so selection answers are never checked against a choice list
        /// and every split value becomes a Selection.
        /// </summary>
        public static IAnswerData GetAnswerData(string text, int dataType)
        {
            return GetAnswerData(text, dataType, null);
        }

        public static IAnswerData GetAnswerData(string text, int dataType, QuestionDef q)
        {
            // text must be non-null because Trim is called on it; whitespace-only input becomes a
            // null t, which most branches below turn into a null result.
            var t = text.Trim();
            if (t.Length == 0)
            {
                t = null;
            }

            switch (dataType)
            {
                // Text-like codes keep the original untrimmed text, so blank input still yields a
                // StringData rather than null.
                case -1:
                case 0:
                case 1:
                case 11:
                case 12:
                    return new StringData(text);
                case 2:
                case 13:
                    try
                    {
                        if (!SharedUtils.HasValue(t))
                        {
                            return null;
                        }

                        // NumberStyles.Any allows signs, group separators, currency symbols and
                        // decimal points per SharedUtils.FormatCulture; text that fails as a whole
                        // number falls through to the double parse below.
                        if (Int64.TryParse(t, NumberStyles.Any, SharedUtils.FormatCulture,
                            out long tmp))
                        {
                            return new IntegerData(Convert.ToInt64(tmp));
                        }
                        else
                        {
                            // Whole-number fallback rounds the parsed double to nearest even, so
                            // "12.5" becomes 12 and "13.5" becomes 14. Out-of-range values yield
                            // null.
                            return new IntegerData(Convert.ToInt64(double.Parse(t, SharedUtils.FormatCulture)));
                        }
                    }
                    catch (FormatException)
                    {
                        // Unparseable text yields null instead of propagating the exception.
                        return null;
                    }
                    catch (OverflowException)
                    {
                        return null;
                    }
                case 3:
                    try
                    {
                        // Only FormatException is caught here, unlike the integer branch.
                        return t == null ? null : new DecimalData(double.Parse(t, SharedUtils.FormatCulture));
                    }
                    catch (FormatException)
                    {
                        return null;
                    }
                // A single-choice answer keeps only the first resolved value; if no split value
                // resolves, the answer is null.
                case 7:
                {
                    var selections = GetSelections(text, q);
                    return selections.Count == 0 ? null : new SelectOneData(selections[0]);
                }
                case 8:
                    // GetSelections returns an empty list rather than null, so it is passed
                    // through here even when no value resolves.
                    return new SelectMultiData(GetSelections(text, q));
                case 6:
                {
                    // The date-time, date and time branches share one shape: a null result from
                    // DateHelper yields a null answer.
                    var d = DateHelper.ParseDateTime(t, DateTimeData.DisplayFormat);
                    if (d.HasValue)
                    {
                        return new DateTimeData(d.Value);
                    }

                    return null;
                }
                case 4:
                {
                    var d = DateHelper.ParseDate(t, DateData.DisplayFormat);
                    if (d.HasValue)
                    {
                        return new DateData(d.Value);
                    }

                    return null;
                }
                case 5:
                {
                    var d = DateHelper.ParseTime(t);
                    if (d.HasValue)
                    {
                        return new TimeData(d.Value);
                    }

                    return null;
                }
                case 9:
                    // Comparison is case-sensitive: "1" and "t" give true, "0" gives false, and
                    // any other non-blank text, such as "true", also gives false.
                    if (t == null)
                    {
                        return null;
                    }
                    else if (t.Equals("1"))
                    {
                        return new BooleanData(true);
                    }
                    else if (t.Equals("0"))
                    {
                        return new BooleanData(false);
                    }
                    else
                    {
                        return t.Equals("t") ? new BooleanData(true) : new BooleanData(false);
                    }
                case 10:
                    try
                    {
                        // Malformed geopoint text surfaces as FormatException and is turned into
                        // null.
                        return GeoPointData.FromString(t);
                    }
                    catch (FormatException)
                    {
                        return null;
                    }
                default:
                    // Unknown codes keep the trimmed text, which is null when the input was blank.
                    return new UncastData(t);
            }
        }

        /// <summary>
        /// Splits the raw text on XFormAnswerDataSerializer.Delimiter and resolves each piece with
        /// GetSelection, dropping pieces that resolve to null; the order of the text is kept.
        /// </summary>
        private static List<Selection> GetSelections (string text, QuestionDef q )
        {
            var v = new List<Selection>();
            var stv = DateHelper.Split(text, XFormAnswerDataSerializer.Delimiter, true);
            for (int i = 0; i < stv.Count; i++)
            {
                var s = GetSelection(stv[i], q);
                if (s != null)
                {
                    v.Add(s);
                }
            }
            return v;
        }

        /// <summary>
        /// With no fixed choice list (no question, dynamic choices or a data source) any value is
        /// accepted as-is; otherwise the value must match one of the question's choices, and an
        /// unknown value returns null.
        /// </summary>
        private static Selection GetSelection ( string choiceValue, QuestionDef q)
        {
            Selection s;
            if (q == null || q.GetDynamicChoices() != null || q.DataSource != null)
            {
                // surveys can be older than this option list,
                // or options can be added at survey.
                s = new Selection(choiceValue);
            }
            else
            {
                var r = q.GetChoiceForValue(choiceValue);
                if (r != null)
                {
                    s = r.GetSelection();
                }
                else
                {
                    s = null;
                }
            }

            return s;
        }
    }
}
