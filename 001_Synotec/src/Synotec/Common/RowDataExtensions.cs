using System;
using System.Collections.Generic;
using System.Linq;

namespace Synotec.Common
{
    /// <summary>
    /// Filtering and sorting of data-source rows and of the choices built from them.
    /// </summary>
    public static class RowDataExtensions
    {
        /// <summary>
        /// Returns a new list of the rows that pass every filter, in their original order.
        /// A row whose value (the cell in valueColumn) is in alwaysShowValues is kept whatever the
        /// filters say; otherwise a row whose value is in previousAnswersToFilter is dropped. With
        /// distinct, only the first kept row of each value is returned. Formula filters are
        /// prepared once before the rows are checked, so their field values and the global values
        /// are pushed into their evaluation context.
        /// </summary>
        public static List<T> FilterAndDistinct<T>(this List<T> rows, List<RowFormula> filters, List<HeaderConfig> headers,
            List<string> alwaysShowValues, int valueColumn, HashSet<string> previousAnswersToFilter = null,
            string dateFormat = null, bool distinct = true) where T : RowData
        {
            var result = new List<T>();
            if (rows == null)
                return result;

            var activeFilters = filters?.Where(f => f != null).ToList() ?? new List<RowFormula>();
            foreach (var filter in activeFilters)
            {
                if (!string.IsNullOrEmpty(filter.Formula))
                    filter.Prepare();
            }

            var alwaysShow = alwaysShowValues != null && alwaysShowValues.Count > 0
                ? new HashSet<string>(alwaysShowValues.Where(v => v != null))
                : null;
            var seenValues = distinct ? new HashSet<string>() : null;
            headers ??= new List<HeaderConfig>();

            foreach (var row in rows)
            {
                if (row == null)
                    continue;

                var value = row.CellString(valueColumn);
                if (seenValues != null && seenValues.Contains(value))
                    continue;

                bool keep;
                if (alwaysShow != null && alwaysShow.Contains(value))
                    keep = true;
                else if (previousAnswersToFilter != null && previousAnswersToFilter.Contains(value))
                    keep = false;
                else
                    keep = activeFilters.All(f => f.IsTrue(row, headers, dateFormat));

                if (!keep)
                    continue;

                result.Add(row);
                seenValues?.Add(value);
            }

            return result;
        }

        /// <summary>
        /// Sorts the rows in place by each sort order in turn; later orders break ties of earlier
        /// ones, and rows that still tie keep their current order. Number and DateTime columns
        /// compare by value (blank or unreadable cells first when ascending), other columns by
        /// text ignoring case. Orders of type None or on a column outside the headers are skipped.
        /// </summary>
        public static void FastSort<T>(this List<T> rows, List<HeaderConfig> headers, List<RowSortOrder> sortOrders, string dateFormat = null)
            where T : RowData
        {
            if (rows == null || rows.Count < 2 || sortOrders == null || headers == null)
                return;

            var keys = new List<(bool Descending, double[] Numbers, string[] Texts)>();
            foreach (var order in sortOrders)
            {
                if (order == null || order.Type == RowSortType.None || order.Header < 0 || order.Header >= headers.Count)
                    continue;

                var dataType = headers[order.Header].DataType;
                bool descending = order.Type == RowSortType.Desc;
                if (dataType == ItemDataType.Number || dataType == ItemDataType.DateTime)
                    keys.Add((descending, rows.Select(r => RowData.ValueAsNum(r?.CellString(order.Header), dataType, double.MinValue, dateFormat)).ToArray(), null));
                else
                    keys.Add((descending, null, rows.Select(r => r?.CellString(order.Header) ?? string.Empty).ToArray()));
            }

            if (keys.Count == 0)
                return;

            var textComparer = StringComparer.CurrentCultureIgnoreCase;
            var positions = Enumerable.Range(0, rows.Count).ToArray();
            Array.Sort(positions, (a, b) =>
            {
                foreach (var key in keys)
                {
                    int c = key.Numbers != null
                        ? key.Numbers[a].CompareTo(key.Numbers[b])
                        : textComparer.Compare(key.Texts[a], key.Texts[b]);
                    if (c != 0)
                        return key.Descending ? -c : c;
                }
                return a.CompareTo(b);
            });

            var sorted = positions.Select(p => rows[p]).ToList();
            for (int i = 0; i < sorted.Count; i++)
                rows[i] = sorted[i];
        }
    }
}
