/*
 * Holds row-level filtering, row serialization shapes and the built-in app data sources.
 * RowFormula decides whether a row passes a filter. When it has a formula, the row's cells are
 * bound as variables and the formula is evaluated. Otherwise one cell, chosen by Header, is
 * compared with DataValue or DataValues using the FilterType code. It also picks a row colour from
 * a header's display rules. Rows and Row are list types for data-contract serialization of tabular
 * data. AppDataSource recognises three fixed data sources by Guid or external id and stamps each
 * with its name and fixed column layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Synotec.Common.Utils;
using ServiceStack;

namespace Synotec.Common
{
	/// <summary>
	/// Formula, EvalContext, FormulaRowVars and the prepared expression used below come from
	/// FormulaExpr.
	/// </summary>
	public class RowFormula :
		FormulaExpr
	{
		public RowFormula()
		{
			// Defaults to String, so simple comparisons are textual unless HeaderType is changed.
			HeaderType = ItemDataType.String;
		}

		/// <summary>
		/// Formula is set before InitFormulaAndVars so that call sees it.
		/// </summary>
		public RowFormula(string formula, FormulaPlaceholderType fpType, List<HeaderConfig> headers = null)
		{
			HeaderType = ItemDataType.String;
			Formula = formula;
			InitFormulaAndVars(fpType, headers);
		}

		/// <summary>
		/// Column index compared when no Formula is set.
		/// </summary>
		public int Header { get; set; }

		public ItemDataType HeaderType { get; set; }

		/// <summary>
		/// One of eq, ne, cn, ncn, sw, in, nin, re, lt, lte, gt, gte; any other code makes
		/// IsTrueFor return false.
		/// </summary>
		public string FilterType { get; set; }

		public string DataName { get; set; }

		public string DataValue { get; set; }

		public string PrevDataValue { get; set; }

		public bool InUse { get; set; }

		public string HeaderName { get; set; }

		public List<string> DataValues { get; set; }

		public override void Prepare()
		{
			// Global values are refreshed after base preparation on every Prepare.
			base.Prepare();

			EvalContext.RefreshGlobalValues();
		}

		/// <summary>
		/// A non-empty Formula takes precedence over the simple comparison fields.
		/// </summary>
		public bool IsTrue(RowData item, List<HeaderConfig> headers, string dateFormat = null)
		{
			if (!string.IsNullOrEmpty(Formula))
			{
				return IsTrueForFormula(item, headers, dateFormat);
			}

			// Cell text is lowercased here and the data value in IsTrueFor, so text comparisons
			// ignore case.
			string cv = item.CellString(Header).ToLowerSafe();

			// A non-empty DataValue wins; DataValues is used only when DataValue is empty and the
			// list exists. For example, with DataValues ["a","b"] a cell holding "B" passes.
			if (!string.IsNullOrEmpty(DataValue) || DataValues == null)
			{
				return IsTrueFor(cv, DataValue);
			}
			else
			{
				foreach (var dv in DataValues)
				{
					if (IsTrueFor(cv, dv))
						return true;
				}

				return false;
			}
		}

		private bool IsTrueFor(string cellValue, string dataValue)
		{
            // A null data value compares as an empty string.
            dataValue = dataValue.ToLowerSafe() ?? string.Empty;

            // Text equality applies only to non-number, non-date headers; Number and DateTime
            // headers fall through to numeric eq and ne below.
            if (HeaderType != ItemDataType.DateTime && HeaderType != ItemDataType.Number)
            {
                if (FilterType == "eq")
                    return cellValue == dataValue;
                if (FilterType == "ne")
                    return cellValue != dataValue;
            }

            // The text operators below apply to every header type.
            if (FilterType == "cn")
                return cellValue.Contains(dataValue);
            if (FilterType == "ncn")
                return !cellValue.Contains(dataValue);

            if (FilterType == "sw")
                return cellValue.StartsWith(dataValue);
            // The list may mix commas and pipes, and entries are trimmed while the cell is not.
            // For example, "red, Blue|green" passes a cell "blue".
            if (FilterType == "in")
                return dataValue.Split(',', '|').Any(x => x.Trim() == cellValue);
            if (FilterType == "nin")
                return dataValue.Split(',', '|').All(x => x.Trim() != cellValue);
            if (FilterType == "re")
                return Regex.IsMatch(cellValue, dataValue);

            // The two different defaults act as parse-failure sentinels; an unparsable cell or
            // data value rejects the row for every remaining operator.
            double cv = RowData.ValueAsNum(cellValue, HeaderType, double.MinValue);
            if (cv == double.MinValue)
                return false;

            double dv = RowData.ValueAsNum(dataValue, HeaderType, double.MaxValue);
            if (dv == double.MaxValue || dv == double.MinValue)
                return false;

            // For example, a Number header with cell "10", data "9.5" and gt passes.
            if (FilterType == "eq")
                return cv == dv;
            if (FilterType == "ne")
                return cv != dv;
            if (FilterType == "lt")
                return cv < dv;
            if (FilterType == "lte")
                return cv <= dv;
            if (FilterType == "gt")
                return cv > dv;
            if (FilterType == "gte")
                return cv >= dv;
            return false;
		}

		/// <summary>
		/// Binds each used column to its variable name before evaluating, so the formula sees this
		/// row's cells.
		/// </summary>
		public bool IsTrueForFormula(RowData row, List<HeaderConfig> headers, string dateFormat = null)
		{
			if (FormulaRowVars != null)
			{
				foreach (var p in FormulaRowVars.Keys)
				{
					string prevValue = row.CellString(p);
					// A column beyond the header list is typed as the enum's zero value.
					var headerType = (ItemDataType)(headers.Count > p ? headers[p].DataType : 0);
					// An empty date cell is bound as a plain empty string instead of being
					// converted by type.
					if (headerType == ItemDataType.DateTime && !prevValue.HasValue())
					{
						EvalContext.SetVariable(FormulaRowVars[p], string.Empty);
						continue;
					}
					EvalContext.SetVariableTyped(FormulaRowVars[p], prevValue ?? string.Empty, headerType, dateFormat);
				}
			}
			// The false argument is passed as the default result for the evaluation.
			bool result = EvalContext.EvalExpressionBool(_preppedExpression, false, _formInstance);
			return result;
		}

        /// <summary>
        /// Returns defaultColor for an out-of-range header index or a header without display rules.
        /// </summary>
        public string GetColourForRow(RowData item, int headerIdx, string defaultColor, List<HeaderConfig> headers)
        {
            if (headerIdx < 0 || headerIdx >= headers.Count)
                return defaultColor;

            var header = headers[headerIdx];
            var dispRules = header.DisplayRules;
            if (dispRules == null || dispRules.Count == 0)
                return defaultColor;

            EvalContext.SetVariables(null);
            // Rule conditions refer to the cell value as this.
            EvalContext.SetVariable("this", item.CellString(headerIdx) ?? string.Empty);

            // Rules are tried in order, so when two conditions hold the first rule's colour wins.
            foreach (var rule in dispRules)
            {
                if (EvalContext.EvalExpressionBool(rule.Condition))
                    return rule.Style.Color;
            }
            return defaultColor;
        }
	}

	/// <summary>
	/// Serialized as a Rows element of Row items with no XML namespace; each Row below is a list of
	/// cell strings written as Val elements.
	/// </summary>
	[CollectionDataContract(Name = "Rows", ItemName = "Row", Namespace = "")]
	public class Rows
		: List<Row>
	{
		#pragma warning disable CS9223
		public Rows() { }
		#pragma warning restore CS9223
    }

	[CollectionDataContract(Name = "Row", ItemName = "Val", Namespace = "")]
	public class Row
		: List<string>
	{
		#pragma warning disable CS9223
		public Row() { }
		#pragma warning restore CS9223
	}

    /// <summary>
    /// Built-in data sources fed by the app itself, each identified both by a fixed Guid and by an
    /// external id string.
    /// </summary>
    public static class AppDataSource
    {
        public static readonly Guid ENTRY_DRAFTS = Guid.Parse("00000000-0000-0000-0000-000000000003");
        public static readonly Guid ENTRY_HISTORY = Guid.Parse("00000000-0000-0000-0000-000000000004");
        public static readonly Guid TASKS_OPEN = Guid.Parse("00000000-0000-0000-0000-000000000005");
        public static readonly string ENTRY_DRAFTS_EXID = "APPDRAFTS";
        public static readonly string ENTRY_HISTORY_EXID = "APPHISTORY";
        public static readonly string TASKS_OPEN_EXID = "APPTASKS";

        public static bool IsAppType(Guid id)
        {
            return id == ENTRY_DRAFTS || id == ENTRY_HISTORY || id == TASKS_OPEN;
        }

        /// <summary>
        /// Only a matching id is acted on; any other id leaves ds untouched.
        /// </summary>
        public static void InitForId(IDataSource ds, Guid id)
        {
            if (id == ENTRY_DRAFTS)
                InitAsEntryDrafts(ds);
            if (id == ENTRY_HISTORY)
                InitAsEntryHistory(ds);
            if (id == TASKS_OPEN)
                InitAsOpenTasks(ds);
        }

        /// <summary>
        /// The external id match is exact and case-sensitive.
        /// </summary>
        public static bool IsAppType(string externalId)
        {
            return externalId == ENTRY_DRAFTS_EXID || externalId == ENTRY_HISTORY_EXID || externalId == TASKS_OPEN_EXID;
        }

        public static void InitForExternalId(IDataSource ds, string externalId)
        {
            if (externalId == ENTRY_DRAFTS_EXID)
                InitAsEntryDrafts(ds);
            if (externalId == ENTRY_HISTORY_EXID)
                InitAsEntryHistory(ds);
            if (externalId == TASKS_OPEN_EXID)
                InitAsOpenTasks(ds);
        }

        /// <summary>
        /// Nine columns, 0 to 8. The display title is column 4, the icon column 5 and saved time
        /// column 6. Row data must follow this order because headers are matched by index.
        /// </summary>
        private static void InitAsEntryDrafts(IDataSource ds)
        {
            ds.Id = ENTRY_DRAFTS;
            ds.Name = "App: Entry Drafts";
            // FormulaDataSource discards ExternalId assignments, so this line has no effect on
            // such a source.
            ds.ExternalId = ENTRY_DRAFTS_EXID;
            // LastUpdated is restamped on every initialization.
            ds.LastUpdated = CoreTime.UtcNow;
            ds.SetHeaderConfigs(new List<HeaderConfig>()
            {
                // Column 0 - Id
                new HeaderConfig()
                {
                    Name = "Id",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 1 - Form name
                new HeaderConfig()
                {
                    Name = "Form Name",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 2 - Form version
                new HeaderConfig()
                {
                    Name = "Form Version",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 3 - Form external id
                new HeaderConfig()
                {
                    Name = "Form External ID",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 4 - Display title
                new HeaderConfig()
                {
                    Name = "Display Title",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.Title,
                    DisableFilter = false
                },

                // Column 5 - Display Icon
                new HeaderConfig()
                {
                    Name = "Display Icon",
                    DataType = ItemDataType.Icon,
                    DisplayAt = RowDisplayPosition.Thumb,
                    DisableFilter = false
                },

                // Column 6 - Saved time
                new HeaderConfig()
                {
                    Name = "Saved Time",
                    DataType = ItemDataType.DateTime,
                    DisplayAt = RowDisplayPosition.SubLeft,
                    DisableFilter = false
                },

                // Column 7 - Location
                new HeaderConfig()
                {
                    Name = "Location",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 8 - Start time
                new HeaderConfig()
                {
                    Name = "Start Time",
                    DataType = ItemDataType.DateTime,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                }
            });
        }

        /// <summary>
        /// Matches the drafts layout only through column 5. Here Location is 6, Start Time 7 and
        /// Complete Time 8, shown sub-left, so index-based code must not share offsets beyond 5.
        /// </summary>
        private static void InitAsEntryHistory(IDataSource ds)
        {
            ds.Id = ENTRY_HISTORY;
            ds.Name = "App: Entry History";
            ds.ExternalId = ENTRY_HISTORY_EXID;
            ds.LastUpdated = CoreTime.UtcNow;
            ds.SetHeaderConfigs(new List<HeaderConfig>()
            {
                // Column 0 - Id
                new HeaderConfig()
                {
                    Name = "Id",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 1 - Form name
                new HeaderConfig()
                {
                    Name = "Form Name",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 2 - Form version
                new HeaderConfig()
                {
                    Name = "Form Version",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 3 - Form external id
                new HeaderConfig()
                {
                    Name = "Form External ID",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 4 - Display title
                new HeaderConfig()
                {
                    Name = "Display Title",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.Title,
                    DisableFilter = false
                },

                // Column 5 - Display Icon
                new HeaderConfig()
                {
                    Name = "Display Icon",
                    DataType = ItemDataType.Icon,
                    DisplayAt = RowDisplayPosition.Thumb,
                    DisableFilter = false
                },

                // Column 6 - Location
                new HeaderConfig()
                {
                    Name = "Location",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

				// Column 7 - Start time
				new HeaderConfig()
                {
                    Name = "Start Time",
                    DataType = ItemDataType.DateTime,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 8 - End time
                new HeaderConfig()
                {
                    Name = "Complete Time",
                    DataType = ItemDataType.DateTime,
                    DisplayAt = RowDisplayPosition.SubLeft,
                    DisableFilter = false
                }
            });
        }

        /// <summary>
        /// Ten columns, 0 to 9, with the title at 1, icon at 4 and Complete By at 5 sub-left.
        /// Complete At is typed String, so filters on it compare text rather than dates.
        /// </summary>
        private static void InitAsOpenTasks(IDataSource ds)
        {
            ds.Id = TASKS_OPEN;
            ds.Name = "App: Incomplete Tasks";
            ds.ExternalId = TASKS_OPEN_EXID;
            ds.LastUpdated = CoreTime.UtcNow;
            ds.SetHeaderConfigs(new List<HeaderConfig>()
            {
                // Column 0 - Id
                new HeaderConfig()
                {
                    Name = "Id",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 1 - Display text
                new HeaderConfig()
                {
                    Name = "Description",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.Title,
                    DisableFilter = false
                },

                // Column 2 - External ID
                new HeaderConfig()
                {
                    Name = "External ID",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 3 - Status
                new HeaderConfig()
                {
                    Name = "Status",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 4 - Display Icon
                new HeaderConfig()
                {
                    Name = "Display Icon",
                    DataType = ItemDataType.Icon,
                    DisplayAt = RowDisplayPosition.Thumb,
                    DisableFilter = false
                },

                // Column 5 - Complete by
                new HeaderConfig()
                {
                    Name = "Complete By",
                    DataType = ItemDataType.DateTime,
                    DisplayAt = RowDisplayPosition.SubLeft,
                    DisableFilter = false
                },

                // Column 6 - Complete at
                new HeaderConfig()
                {
                    Name = "Complete At",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 7 - Location
                new HeaderConfig()
                {
                    Name = "Location",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

                // Column 8 - Additional Info
                new HeaderConfig()
                {
                    Name = "Additional Info",
                    DataType = ItemDataType.String,
                    DisplayAt = RowDisplayPosition.None,
                    DisableFilter = false
                },

				// Column 9 - Expected start
				new HeaderConfig()
				{
					Name = "Expected Start",
					DataType = ItemDataType.DateTime,
					DisplayAt = RowDisplayPosition.None,
					DisableFilter = false
				}
            });
        }
    }
}
