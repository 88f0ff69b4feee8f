using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using NRosa.Core.Model.Utils;

namespace Synotec.Common
{
    /// <summary>
    /// One row of a data source: its cells in column order. Rows are equal when their first cell,
    /// the row key, is equal, so a row holding only a key finds the stored row in a HashSet.
    /// </summary>
    public class RowData
    {
        public List<string> Data { get; set; }

        /// <summary>
        /// Position of the row in its source; -1 marks a group header pseudo-row in listings.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Column whose cell is the row's value; 0, the key column, unless a choice list picks
        /// another.
        /// </summary>
        public int ValueColumn { get; set; }

        /// <summary>
        /// Column shown as the row's title when UseDSDisplayCol is false.
        /// </summary>
        public int DisplayColumn { get; set; }

        /// <summary>
        /// True to take the title from the data source's Title column instead of DisplayColumn.
        /// </summary>
        public bool UseDSDisplayCol { get; set; } = true;

        /// <summary>
        /// The cell text, or an empty string for a missing cell or an index outside the row.
        /// </summary>
        public string CellString(int colIdx)
        {
            if (Data == null || colIdx < 0 || colIdx >= Data.Count)
                return string.Empty;

            return Data[colIdx] ?? string.Empty;
        }

        public string Value()
        {
            return CellString(ValueColumn);
        }

        /// <summary>
        /// A number cell as its value and a date cell as its ticks; 0 when the cell does not parse.
        /// </summary>
        public double CellNumeric(int colIdx, ItemDataType dataType)
        {
            return ValueAsNum(CellString(colIdx), dataType, 0);
        }

        public DateTime CellDate(int colIdx, DateTime defaultValue)
        {
            return ParseDate(CellString(colIdx), null) ?? defaultValue;
        }

        /// <summary>
        /// The cell read as "lat lon [...]" text; null when it holds no position.
        /// </summary>
        public GeoPosition ToGeoPosition(int colIdx)
        {
            var point = GeoPoint.FromDataString(CellString(colIdx));
            return point == null ? null : new GeoPosition { Latitude = point.Latitude, Longitude = point.Longitude };
        }

        /// <summary>
        /// True when any of the columns contains the text, ignoring case. Columns outside the row
        /// are skipped.
        /// </summary>
        public bool MatchesText(string text, List<int> columns)
        {
            foreach (var colIdx in columns)
            {
                if (!HasCell(colIdx))
                    continue;

                if (CellString(colIdx).IndexOf(text ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public bool MatchesRegex(Regex regex, List<int> columns)
        {
            foreach (var colIdx in columns)
            {
                if (HasCell(colIdx) && regex.IsMatch(CellString(colIdx)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every match of the regex in the given columns, in column order.
        /// </summary>
        public List<Match> RegexMatches(Regex regex, List<int> columns)
        {
            var result = new List<Match>();
            foreach (var colIdx in columns)
            {
                if (!HasCell(colIdx))
                    continue;

                foreach (Match m in regex.Matches(CellString(colIdx)))
                {
                    if (m.Success && m.Length > 0)
                        result.Add(m);
                }
            }
            return result;
        }

        /// <summary>
        /// Reads a cell as a number for comparing: a DateTime column gives the date's ticks, any
        /// other type the number in invariant format. Text that does not parse gives defaultValue.
        /// </summary>
        public static double ValueAsNum(string value, ItemDataType dataType, double defaultValue, string dateFormat = null)
        {
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            if (dataType == ItemDataType.DateTime)
            {
                var date = ParseDate(value, dateFormat);
                return date.HasValue ? date.Value.Ticks : defaultValue;
            }

            return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number : defaultValue;
        }

        /// <summary>
        /// The form engine's date rules first (the given format, then ISO or day-first dates),
        /// then any invariant-culture date text such as "05-Mar-2024 14:30:00".
        /// </summary>
        private static DateTime? ParseDate(string value, string dateFormat)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            try
            {
                var date = DateHelper.ParseDateTime(value.Trim(), dateFormat);
                if (date.HasValue)
                    return date;
            }
            catch (Exception)
            {
                // text the engine rejects is tried once more below
            }

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)
                ? parsed : null;
        }

        private bool HasCell(int colIdx)
        {
            return Data != null && colIdx >= 0 && colIdx < Data.Count;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            return obj is RowData other && string.Equals(CellString(0), other.CellString(0), StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(CellString(0));
        }
    }
}
