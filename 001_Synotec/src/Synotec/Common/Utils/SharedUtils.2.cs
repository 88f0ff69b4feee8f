using System;
using System.Collections.Generic;
using NRosa.Core.Model.Utils;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// SharedUtils members that hand on to the form engine (DateHelper, FormulaUtils) or use the
    /// data-source model types (HeaderConfig, KeyValue).
    /// </summary>
    public static partial class SharedUtils
    {
        /// <summary>
        /// Date text as the form engine reads it (DateHelper.ParseDateTime): yyyy-mm-dd or
        /// dd-mm-yyyy, optionally followed by 'T' or a space and a time. Surrounding white space,
        /// as left by splitting a list on commas, is ignored. Null when the text is not a date.
        /// </summary>
        public static DateTime? ParseDateTime(this string value)
        {
            return DateHelper.ParseDateTime(value?.Trim());
        }

        /// <summary>
        /// ISO 8601 date and time as the form engine writes it (DateHelper.To8601DateTime).
        /// </summary>
        public static string To8601DateTime(this DateTime value)
        {
            return DateHelper.To8601DateTime(value);
        }

        /// <summary>
        /// Data name inside a {{placeholder}} (FormulaUtils.ExtractDataName), with Qty[2] written
        /// as the internal name Qtyzz2.
        /// </summary>
        public static string ExtractDataName(string placeholder)
        {
            return FormulaUtils.ExtractDataName(placeholder);
        }

        /// <summary>
        /// Column inside this[...]: a number is taken as the index when the headers have that
        /// column, and a name is looked up among the headers ignoring case. -1 when neither
        /// gives a column.
        /// </summary>
        public static int ParseIndex(string value, List<HeaderConfig> headers)
        {
            var idx = ParseIndex(value);
            if (idx >= 0)
                return headers == null || idx < headers.Count ? idx : -1;

            if (headers == null || string.IsNullOrWhiteSpace(value))
                return -1;

            var name = value.Trim();
            return headers.FindIndex(h => h.Name.FastEqualsIgnoreCase(name));
        }

        /// <summary>
        /// Parameters for opening a form screen, written like a query string: "name=value" pairs
        /// joined by '&amp;', in order (the order gives PARAM1, PARAM2...). A part without '=' is
        /// a value with an empty name, so a plain value such as "12345" becomes PARAM1.
        /// </summary>
        public static List<KeyValue> ParseKeyValuesForScreenParams(this string value)
        {
            var result = new List<KeyValue>();
            if (string.IsNullOrEmpty(value))
                return result;

            foreach (var part in value.Split('&'))
            {
                if (part.Length == 0)
                    continue;

                var eq = part.IndexOf('=');
                if (eq < 0)
                    result.Add(new KeyValue(string.Empty, part));
                else
                    result.Add(new KeyValue(part.Substring(0, eq).Trim(), part.Substring(eq + 1)));
            }

            return result;
        }
    }
}
