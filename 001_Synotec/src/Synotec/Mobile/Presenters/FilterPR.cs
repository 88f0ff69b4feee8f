/*
 * Works on copies of the screen's filters, one editable line per filter, and rebuilds every line
 * from Model after any change that alters the lines' shape. InitialiseModel must run before
 * InitialisePage, which wires the buttons and relies on Model and _columns. Each line's pickers
 * and text box write straight into that line's RowFormula. Apply keeps only the complete filters,
 * fills in their header name and type, sends them in a FilterState over the messenger hub and
 * closes the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters
{
    /// <summary>
    /// Edits the user's row filters of a listing or mapping screen. Parameters: the data source
    /// id and the FilterState with the filters in use. Apply and Clear publish a new FilterState,
    /// which the screen behind picks up, and close the page.
    /// </summary>
    public class FilterPR : PagePresenterBase<List<RowFormula>, FilterVPage>
    {
        /// <summary>
        /// The operators RowFormula understands, with the text the type picker shows. "eq" picks
        /// one or more of the column's values; the others take typed text.
        /// </summary>
        static readonly List<(string Type, string Text)> FilterTypes = new()
        {
            ("eq", "="), ("ne", "≠"), ("cn", "contains"), ("ncn", "does not contain"), ("sw", "starts with"),
            ("in", "is one of"), ("nin", "is not one of"), ("lt", "<"), ("lte", "≤"), ("gt", ">"), ("gte", "≥"), ("re", "matches"),
        };

        /// <summary>
        /// _columns maps a column picker position to a header index, leaving out the columns that
        /// disable filtering. With three headers and index 1 disabled, _columns is [0, 2], so
        /// picker position 1 means header 2.
        /// </summary>
        DataSource _dataSource;
        List<int> _columns;

        public FilterPR()
        {
            Title = T.Filter;
        }

        protected override void InitialiseModel(object[] parameters)
        {
            // parameters[0] must be a Guid, or the cast throws.
            _dataSource = DataSource.Get((Guid)parameters[0]);
            var filters = parameters.Length > 1 ? (parameters[1] as FilterState)?.Filters : null;
            // Copies, so the screen behind keeps its filters until Apply.
            Model = filters?.Select(f => new RowFormula
            {
                Header = f.Header, HeaderType = f.HeaderType, HeaderName = f.HeaderName, FilterType = f.FilterType,
                DataValue = f.DataValue, DataValues = f.DataValues?.ToList(), InUse = f.InUse
            }).ToList() ?? new List<RowFormula>();
            var headers = _dataSource?.Headers ?? new List<HeaderConfig>();
            _columns = Enumerable.Range(0, headers.Count).Where(i => !headers[i].DisableFilter).ToList();
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            Page.AddBtn.Tapped = () =>
            {
                // A Header of -1 marks a line with no column chosen yet. IsComplete drops such
                // lines on Apply.
                Model.Add(new RowFormula { Header = -1 });
                ShowLines();
            };
            // Incomplete lines are left out without any message.
            Page.ApplyBtn.Tapped = () => Publish(Model.Where(IsComplete).ToList());
            // An empty list takes every filter off the screen.
            Page.ClearBtn.Tapped = () => Publish(new List<RowFormula>());
            // The page always shows at least one line, even when it opens with no filters.
            if (Model.Count == 0)
                Model.Add(new RowFormula { Header = -1 });
            ShowLines();
        }

        protected override bool CanShowForceSync => false;

        void ShowLines()
        {
            // Each line's handlers hold on to their RowFormula, so the lines can be rebuilt from
            // Model at any time.
            Page.FilterLines.Clear();
            for (var i = 0; i < Model.Count; i++)
                Page.FilterLines.Add(NewLine(i));
            Page.UpdateUI(true);
        }

        VFilterLine NewLine(int index)
        {
            var filter = Model[index];
            var line = new VFilterLine(index);
            var headers = _dataSource.Headers;
            line.HeaderPckr.Items = _columns.Select((c, i) => new VPickerItem(i, headers[c].Name, c == filter.Header)).ToList();
            // IndexOf gives -1, which means no selection, when Header is -1 or names a column that
            // cannot be filtered.
            line.HeaderPckr.SelectedIndex = _columns.IndexOf(filter.Header);
            line.HeaderPckr.SelectionChanged = (_, selected) =>
            {
                // The old values belong to the previous column, so they are cleared.
                filter.Header = selected >= 0 ? _columns[selected] : -1;
                filter.DataValue = null;
                filter.DataValues = null;
                ShowLines();
            };
            line.TypePckr.Items = FilterTypes.Select((t, i) => new VPickerItem(i, t.Text, t.Type == filter.FilterType)).ToList();
            line.TypePckr.SelectedIndex = FilterTypes.FindIndex(t => t.Type == filter.FilterType);
            line.TypePckr.SelectionChanged = (_, selected) =>
            {
                filter.FilterType = selected >= 0 ? FilterTypes[selected].Type : null;
                // A rebuild is needed because changing to or from "eq" switches between the value
                // picker and the text box.
                ShowLines();
            };

            // "eq" on a chosen column picks from that column's values. Every other case, including
            // "eq" with no column, uses typed text.
            var picksValues = filter.FilterType == "eq" && filter.Header >= 0;
            line.ValuePckr.Visible = picksValues;
            line.ValueBox.Visible = !picksValues;
            if (picksValues)
            {
                var values = ColumnValues(filter.Header);
                // A value is preselected when it is in DataValues or equals DataValue. Text typed
                // under another operator therefore stays selected after switching to "eq".
                line.ValuePckr.Items = values.Select((v, i) => new VPickerItem(i, v, filter.DataValues?.Contains(v) == true || v == filter.DataValue)).ToList();
                line.ValuePckr.SelectedIndices = Enumerable.Range(0, values.Count).Where(i => line.ValuePckr.Items[i].Selected).ToList();
                line.ValuePckr.SelectionChanged = picker =>
                {
                    // Picked values replace any typed text. Indices out of range are ignored.
                    filter.DataValue = null;
                    filter.DataValues = picker.SelectedIndices.Where(i => i >= 0 && i < values.Count).Select(i => values[i]).ToList();
                };
            }
            else
            {
                line.ValueBox.Text = filter.DataValue;
                line.ValueBox.TextChanged = text => filter.DataValue = text;
            }
            line.RemoveBtn.Tapped = () =>
            {
                Model.Remove(filter);
                ShowLines();
            };
            return line;
        }

        List<string> ColumnValues(int column)
        {
            _dataSource.LoadRows(new List<int> { column }, false);
            // Only the filtered column is loaded. Blank cells are dropped, and each remaining
            // value appears once, sorted.
            return _dataSource.Rows.Select(r => r.CellString(column)).Where(v => v.HasValue()).Distinct().OrderBy(v => v).ToList();
        }

        /// <summary>
        /// A filter is complete when it has a column, an operator, and a typed value or at least
        /// one picked value.
        /// </summary>
        static bool IsComplete(RowFormula filter) =>
            filter.Header >= 0 && filter.FilterType.HasValue() && (filter.DataValue.HasValue() || filter.DataValues.HasValues());

        void Publish(List<RowFormula> filters)
        {
            foreach (var filter in filters)
            {
                var header = _dataSource.Headers[filter.Header];
                filter.HeaderName = header.Name;
                filter.HeaderType = header.DataType;
                filter.InUse = true;
            }
            AppConfig.MessengerHub.Publish(new FilterState { DataSourceId = _dataSource.Id, Filters = filters });
            // The page closes only after the new FilterState is published.
            SetExit();
        }
    }
}
