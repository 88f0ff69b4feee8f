/*
 * Stores each data source's settings as a record in the LiteDB collection. Its rows go on disk as
 * one ServiceStack JSV string list per column, and columns are read back only when a caller needs
 * them, into a process-wide cache keyed by data source id. Downloads and hosted connector
 * responses arrive through FromDownload and FromHostedConnector. These either rewrite every column
 * file or merge new and deleted rows into HashRows, then write all columns back with
 * ShardRowsToDisk. Readers call LoadRows or LoadChoices, which work out the columns needed, read
 * those shards, then filter and sort. Shard writes and shard reads run under a lock object shared
 * by all instances with the same id, and writing shards drops the cached rows so the next load
 * reads the new files.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.ServiceModel.Screens;
using LiteDB;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Xpath;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using ServiceStack;
using ServiceStack.Text;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;

namespace Synotec.Mobile.Models
{
    public class DataSource : IDataSource
    {
        /// <summary>
        /// Primary key of the LiteDB record; it is also part of every shard file name, selects the
        /// per-id lock object and keys the shared row cache.
        /// </summary>
        [BsonId] public Guid Id { get; set; }

        public int ProviderId { get; set; }

        public string Name { get; set; }

        public string ExternalId { get; set; }

        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Headers parses this text once and keeps the result, so changing HeadersJsv after Headers
        /// has been read does not change the header list in use.
        /// </summary>
        public string HeadersJsv { get; set; }

        public Synotec.Common.ServiceModel.Screens.InteractionType Interaction { get; set; }

        public string InteractTarget { get; set; }

        /// <summary>
        /// GetInteractionForRow reads this column's cell as the interaction value;
        /// GetDefaultDisplayColumns treats -1 as no interaction column.
        /// </summary>
        public int InteractColumn { get; set; }

        public string SortOrderJsv { get; set; }

        public DataSourceConnectorType ConnectorType { get; set; }

        public string ConnectorConfig { get; set; }

        /// <summary>
        /// FromDownload clears this to an empty string when the hosted connector's target URL
        /// changes.
        /// </summary>
        public string ConnectorLastUpdated { get; set; }

        /// <summary>
        /// Create sets this to 0; it is later set from the number of rows written by
        /// ShardRowsToDisk, or from the length of the first column shard in FromDownloadRows.
        /// </summary>
        public int RowCount { get; set; }

        /// <summary>
        /// ReDownload clears this; an app-type source whose ETag is empty is treated as new by
        /// FromDownload.
        /// </summary>
        public string ETag { get; set; }

        public override string ToString()
        {
            return Name;
        }

        private List<HeaderConfig> _headers;
        [BsonIgnore]
        public List<HeaderConfig> Headers
        {
            get
            {
                if (_headers == null)
                {
                    // A null HeadersJsv is parsed as "[]", so a source with no stored headers gets
                    // an empty list rather than null.
                    _headers = (HeadersJsv ?? "[]").FromJsv<List<HeaderConfig>>();
                }
                return _headers;
            }
        }

        public List<HeaderConfig> GetHeaderConfigs()
        {
            return this.Headers;
        }

        /// <summary>
        /// Replaces only the parsed list held by this instance; HeadersJsv is left as it was, and
        /// the per-position header lookups already cached in _headerDisplayAts stay in place.
        /// </summary>
        public void SetHeaderConfigs(List<HeaderConfig> headers)
        {
            this._headers = headers;
        }

        private List<RowSortOrder> _sortOrders;
        [BsonIgnore]
        public List<RowSortOrder> SortOrder
        {
            get
            {
                if (_sortOrders == null)
                {
                    // A null SortOrderJsv is parsed as an empty list, in the same way as the
                    // headers.
                    _sortOrders = (SortOrderJsv ?? "[]").FromJsv<List<RowSortOrder>>();
                }
                return _sortOrders;
            }
        }

        public bool HasConnector()
        {
            // A connector counts only when its type is something other than None and a config
            // string is present.
            return ConnectorType != DataSourceConnectorType.None && !string.IsNullOrEmpty(ConnectorConfig);
        }


        [BsonIgnore]
        public string DataSourceJsvPath => Path.Combine(AppConfig.DataSourcesPath, this.Id + ".jsv");

        [BsonIgnore]
        public List<int> AllColumnIndexes
        {
            // Builds 0 to Headers.Count - 1; for example, 3 headers give [0, 1, 2]. It is the full
            // column set used when loading HashRows and when writing every shard.
            get
            {
                var result = new List<int>();
                for (var i = 0; i < this.Headers.Count; i++)
                {
                    result.Add(i);
                }
                return result;
            }
        }

        [BsonIgnore]
        public List<int> LoadedColumnIndexes { get; set; }

        public string ColFilePath(int colIdx)
        {
            // The id text and the column number are joined with no separator; for example, column
            // 12 gives the id followed by "12.jsv".
            return Path.Combine(AppConfig.DataSourcesPath, this.Id.ToString() + colIdx + ".jsv");
        }

        /// <summary>
        /// Shared by every instance, so two DataSource objects loaded separately for the same id
        /// still take the same lock around their shard files.
        /// </summary>
        private static Dictionary<Guid, object> _lockObjs= new Dictionary<Guid, object>();
        public object GetLockObj()
        {
            lock (_lockObjs)
            {
                if (!_lockObjs.ContainsKey(this.Id))
                {
                    _lockObjs.Add(this.Id, new object());
                }
                return _lockObjs[this.Id];
            }
        }

        public int GetColumnIndexIfInRange(int? tryIndex)
        {
            // With 4 headers, an input of 3 returns 3, while 4, -1 or null return -1.
            if (tryIndex != null && tryIndex >= 0 && tryIndex < this.Headers.Count)
            {
                return tryIndex.GetValueOrDefault(0);
            }

            return -1;
        }

        private List<RowData> _rows;
        [BsonIgnore]
        public List<RowData> Rows
        {
            get {
                // The first read loads every column. After LoadRows has run, this returns
                // LoadRows' own result instead, which may hold only some columns and may be
                // filtered and sorted.
                if(_rows == null)
                {
                    _rows = LoadRowsFromShards(AllColumnIndexes);
                }

                return _rows;
            }
        }

        private HashSet<RowData> _hashRows;
        [BsonIgnore]
        public HashSet<RowData> HashRows
        {
            get
            {
                if (_hashRows == null)
                {
                    // Built once from all columns. The merge paths remove rows using a RowData
                    // that holds only the first cell, so a removal matches an existing row only
                    // through RowData's own equality and hashing.
                    var rows = LoadRowsFromShards(AllColumnIndexes);
                    _hashRows = new HashSet<RowData>();
                    foreach (var row in rows)
                    {
                        _hashRows.Add(row);
                    }
                }
                return _hashRows;
            }
        }

        public List<int> GetDefaultDisplayColumns()
        {
            // Column 0 is always first. For example, with an interaction on column 3, a non-Title
            // display position on column 2 and a sort on column 5, the result is [0, 3, 2, 5].
            var cols = new List<int> { 0 };
            if (this.Interaction != InteractionType.None && InteractColumn != -1)
            {
                cols.AddIfNotExists(InteractColumn);
            }
            foreach (RowDisplayPosition rdp in Enum.GetValues(typeof(RowDisplayPosition)))
            {
                if(rdp == RowDisplayPosition.Title)
                {
                    continue;
                }
                var position = this.GetHeaderForDisplayAt(rdp);
                if (position != null)
                {
                    // The header returned by GetHeaderForDisplayAt comes from Headers, so IndexOf
                    // finds its position.
                    var idx = this.Headers.IndexOf(position);
                    cols.AddIfNotExists(idx);
                }
            }
            if (this.SortOrder != null && this.SortOrder.Count > 0)
            {
                // Sort entries whose Header is negative are ignored.
                foreach (var so in this.SortOrder.Where(r => r.Header > -1))
                {
                    cols.AddIfNotExists(so.Header);
                }
            }

            return cols;
        }

        /// <summary>
        /// Loads the data rows into memory. If usedCols is not passed in, then only the required columns will be loaded
        // (display formats, interaction, default columns, plus any columns used in style rules)
        /// </summary>
        /// <param name="usedCols"></param>
        public void LoadRows(List<int> usedCols, bool applySortOrderIfAny = true, List<RowFormula> filters = null)
        {
            // A caller's usedCols list is changed in place by the additions below, so the same
            // list object comes back holding the extra columns.
            if (usedCols == null)
            {
                usedCols = GetDefaultDisplayColumns();
            }
            // Columns with display rules are added so that GetStyleForRow and GetColourForRow have
            // cell values to evaluate. The filter columns and formula variable columns are added
            // so that every filter can be evaluated on the loaded rows.
            usedCols.AddIfNotExists(0);
            for (var i = 0; i < Headers.Count; i++)
            {
                var headerColumn = Headers[i];
                var displayRules = headerColumn.DisplayRules;
                if (displayRules != null && displayRules.Count > 0)
                {
                    usedCols.AddIfNotExists(i);
                }
            }
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    if (!usedCols.Exists(c => c == filter.Header))
                    {
                        usedCols.AddIfNotExists(filter.Header);
                    }
                    if (filter.FormulaRowVars != null)
                    {
                        foreach (var col in filter.FormulaRowVars.Keys)
                        {
                            usedCols.AddIfNotExists(col);
                        }
                    }
                }
            }
            // Replaces whatever Rows held before, including rows loaded earlier with a different
            // column set.
            _rows = LoadRowsFromShards(usedCols);
            if (filters != null)
            {
                try
                {
                    // Any failure while filtering is rethrown as DataSourceFilterException, with
                    // the original exception kept as the inner exception.
                    _rows = _rows.FilterAndDistinct(filters, Headers, null, 0, null, GetDateFormat(), false);
                }
                catch (Exception ex)
                {
                    throw new DataSourceFilterException(ex.Message, ex);
                }
            }

            if (applySortOrderIfAny)
            {
                // The sort runs after filtering and reorders _rows in place.
                _rows.FastSort(Headers, this.SortOrder);
            }
        }

        private EvaluationContext _evalContext;
        EvaluationContext EvalContext
        {
            get
            {
                if(_evalContext == null)
                {
                    // One context is created per instance and reused by the style, colour and
                    // image-download checks; each of those clears its variables before use.
                    _evalContext = new EvaluationContext(true);
                }
                return _evalContext;
            }
        }

        [BsonIgnore]
        public List<SelectChoice> Choices { get; private set; }

        public void LoadChoices(List<int> columns)
        {
            // Choices are built from the sorted rows with no filters applied, and each choice's
            // Index is the row's position in that sorted list.
            this.LoadRows(columns, true);
            Choices = new List<SelectChoice>();
            for (var i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                Choices.Add(new SelectChoice { Data = row.Data, Index = i });
            }
        }

        public List<SelectChoice> FilterChoices(List<RowFormula> filters, List<string> alwaysShowValues, int valueColumn, HashSet<string> previousAnswersToFilter = null)
        {
            // Choices is set only by LoadChoices, so that method must run before this one.
            return this.Choices.FilterAndDistinct(filters, this.Headers, alwaysShowValues, valueColumn, previousAnswersToFilter);
        }


        /// <summary>
        /// Keeps the header found for each display position, including null when none has it, so a
        /// position is looked up in Headers only once per instance.
        /// </summary>
        Dictionary<RowDisplayPosition, HeaderConfig> _headerDisplayAts;
        public HeaderConfig GetHeaderForDisplayAt(RowDisplayPosition displayAt)
        {
            if (_headerDisplayAts == null)
            {
                _headerDisplayAts = new Dictionary<RowDisplayPosition, HeaderConfig>();
            }

            if(!_headerDisplayAts.ContainsKey(displayAt))
            {
                var header = this.Headers.FirstOrDefault(h => h.DisplayAt == displayAt);
                _headerDisplayAts.Add(displayAt, header);
            }
            return _headerDisplayAts[displayAt];
        }

        public string GetTextForDisplayAt(RowData item, RowDisplayPosition displayAt)
        {
            if (displayAt == RowDisplayPosition.Title)
            {
                // A row that carries its own display column and does not defer to the data source
                // uses that cell as its title. Otherwise it falls through to the header set for
                // the Title position.
                if (!item.UseDSDisplayCol)
                {
                    return item.CellString(item.DisplayColumn);
                }
            }
            if(GetHeaderForDisplayAt(displayAt) != null)
            {
                return item.CellString(Headers.IndexOf(_headerDisplayAts[displayAt]));
            }
            return null;
        }

        public int GetHeaderIndexForDisplayAt(RowDisplayPosition displayAt)
        {
            // IndexOf(null) returns -1, so a position that no header uses gives -1.
            return this.Headers.IndexOf(this.Headers.Where(h => { return h.DisplayAt == displayAt; }).FirstOrDefault());
        }
        

        public ScreenDesignFontStyle GetStyleForRow(RowData item, int headerIdx, ScreenDesignFontStyle defaultStyle, bool disableStyling)
        {
            // Returns the style of the first rule that passes, in rule order, or defaultStyle when
            // styling is disabled, the index is out of range, or the column has no rules.
            if (disableStyling)
            {
                return defaultStyle;
            }
            if (headerIdx < 0 || headerIdx >= Headers.Count)
            {
                return defaultStyle;
            }
            var headerConfig = Headers[headerIdx];
            if (headerConfig.DisplayRules == null || headerConfig.DisplayRules.Count == 0)
            {
                return defaultStyle;
            }

            // Clearing the variables first stops the previous row's values from affecting this
            // evaluation.
            EvalContext.SetVariables(null);
            EvalContext.SetVariable("this", item.CellString(headerIdx) ?? string.Empty);

            var regexThis =FormulaUtils.RegexThis;
            foreach (var sourceRule in headerConfig.DisplayRules)
            {
                if (!string.IsNullOrWhiteSpace(sourceRule.Condition) && regexThis.Match(sourceRule.Condition).Success)
                {
                    // For conditions that FormulaUtils.RegexThis matches, a new RowFormula is
                    // built and prepared for each rule on each call and tested against the whole
                    // row.
                    var rowFormula = new RowFormula(sourceRule.Condition, FormulaPlaceholderType.This, Headers);
                    rowFormula.Prepare();
                    var isTrueForFormula = rowFormula.IsTrueForFormula(item, Headers, null);
                    if (isTrueForFormula == false)
                    {
                        continue;
                    }

                    return sourceRule.Style;
                }
                else
                {
                    // Empty or whitespace conditions and non-matching ones are evaluated as a
                    // boolean expression, with "this" bound to the cell text.
                    var evalExpreValue = FormulaUtils.EvalExpressionBool(EvalContext, sourceRule.Condition);
                    if (evalExpreValue)
                    {
                        return sourceRule.Style;
                    }
                }
            }
            return defaultStyle;
        }

        public string GetColourForRow(RowData item, int headerIdx, string defaultColor)
        {
            // Unlike GetStyleForRow, every condition here goes through expression evaluation, and
            // only the Color of the first rule that passes is returned.
            if (headerIdx < 0 || headerIdx >= Headers.Count)
            {
                return defaultColor;
            }
            var headerConfig = Headers[headerIdx];
            if (headerConfig.DisplayRules == null || headerConfig.DisplayRules.Count == 0)
            {
                return defaultColor;
            }

            EvalContext.SetVariables(null);
            EvalContext.SetVariable("this", item.CellString(headerIdx) ?? string.Empty);
            foreach (var rule in headerConfig.DisplayRules)
            {
                if (FormulaUtils.EvalExpressionBool(EvalContext, rule.Condition))
                {
                    return rule.Style.Color;
                }
            }
            return defaultColor;
        }

        public List<int> GetDisplayRuleBinds(List<int> usedCols = null)
        {
            var regexThis = FormulaUtils.RegexThis;
            // When usedCols is given, the columns are added to that same list, so a caller can
            // collect display-rule columns into an existing set.
            var result = usedCols ?? new List<int>();
            var headers = Headers.Where(h => { return h.DisplayRules != null; });
            foreach (var hdr in headers)
            {
                foreach (var rule in hdr.DisplayRules)
                {
                    if (!string.IsNullOrWhiteSpace(rule.Condition) && regexThis.Match(rule.Condition).Success)
                    {
                        // Only conditions matched by RegexThis are parsed, and each column key in
                        // the formula's FormulaRowVars is added.
                        var formula = new RowFormula(rule.Condition, FormulaPlaceholderType.This, Headers);
                        foreach (var col in formula.FormulaRowVars.Keys)
                        {
                            result.AddIfNotExists(col);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// -1 means the index has not been worked out yet; once set, it stays fixed for the life of
        /// the instance.
        /// </summary>
        int _defaultTitleIdx = -1;
        public string GetDefaultTitleText(RowData item)
        {
            if (_defaultTitleIdx < 0)
            {
                // The Title position is preferred, then TitleRight, then column 1.
                var hdr = GetHeaderForDisplayAt(RowDisplayPosition.Title);
                if (hdr == null)
                {
                    hdr = GetHeaderForDisplayAt(RowDisplayPosition.TitleRight);
                }

                if (hdr != null)
                {
                    _defaultTitleIdx = this.Headers.IndexOf(hdr);
                }
                else
                {
                    _defaultTitleIdx = 1; // 1st usually never ID so ask for it. 
                }
            }
            return item.CellString(_defaultTitleIdx);
        }

        public ScreenDesignInteraction GetInteractionForRow(RowData row)
        {
            // Row.Data must hold at least one cell. For example, with InteractColumn 2 a five-cell
            // row uses Data[2], while a two-cell row falls back to Data[0].
            var interactValue = row.Data[0];
            if (InteractColumn != 0 && row.Data.Count > InteractColumn)
            {
                interactValue = row.Data[InteractColumn];
            }

            return new ScreenDesignInteraction { InteractionType = this.Interaction, InteractScreen = this.InteractTarget, InteractValue = interactValue };
        }

        public static DataSource Get(Guid id)
        {
            // The database is checked first. Only when nothing is stored does an app-type id get a
            // source built by AppDataSourceFactory; otherwise null is returned.
            var result = DbHelper.App.Execute(conn => conn.Get<DataSource>(id));

            if (result != null)
            {
                return result;
            }
            else if(AppDataSource.IsAppType(id))
            {
                return AppDataSourceFactory.GetForId(id);
            }
            return null;
        }

        public static DataSource GetByExternalId(string externalId)
        {
            // Matches ExternalId exactly, then falls back to app-type sources in the same way as
            // Get.
            var result = DbHelper.App.Execute(conn => conn.Collection<DataSource>().Find(d => d.ExternalId == externalId).FirstOrDefault());

            if (result != null)
            {
                return result;
            }
            else if (AppDataSource.IsAppType(externalId))
            {
                return AppDataSourceFactory.GetForExternalId(externalId);
            }
            return null;
        }

        public static List<DataSource> GetAll()
        {
            var result = new List<DataSource>();
            result.AddRange(DbHelper.App.Execute(conn => conn.Collection<DataSource>().FindAll().ToList()));
            // Each of the three built-in app sources is appended through Get when it is not
            // already stored, so the result holds them even when the collection is empty.
            if (!result.Any(ds => ds.Id == AppDataSource.ENTRY_DRAFTS))
            {
                result.Add(Get(AppDataSource.ENTRY_DRAFTS));
            }
            if (!result.Any(ds => ds.Id == AppDataSource.ENTRY_HISTORY))
            {
                result.Add(Get(AppDataSource.ENTRY_HISTORY));
            }
            if (!result.Any(ds => ds.Id == AppDataSource.TASKS_OPEN))
            {
                result.Add(Get(AppDataSource.TASKS_OPEN));
            }

            return result;
        }

        public void Create()
        {
            // RowCount is reset so a new record starts with no counted rows until shards are
            // written.
            this.RowCount = 0;
            DbHelper.App.Execute(conn => conn.Insert(this));
        }

        public void Update()
        {
            DbHelper.App.Execute(conn => conn.Update(this));
        }

        public bool CanDelete()
        {
            // App-type sources are never deletable. Any other source is deletable when no screen
            // lists its id in DataSourceIds, or when no screen list is returned.
            if (AppDataSource.IsAppType(this.Id))
            {
                return false;
            }

            var forms = Screen.GetAll<Screen>(null, false);
            if (forms == null)
            {
                return true;
            }
            return !forms.Any(f => f.DataSourceIds?.Contains(this.Id) ?? false);
        }
        public void Delete()
        {
            if (AppDataSource.IsAppType(this.Id))
            {
                return;
            }
            // Removes the record, then the whole-table file, then one shard file for each index in
            // the current Headers.
            DbHelper.App.Execute(conn => conn.Delete(this));

            if (AppConfig.FileSystem.FileExists(DataSourceJsvPath))
            {
                AppConfig.FileSystem.FileDelete(DataSourceJsvPath);
            }
            foreach (var colIdx in this.AllColumnIndexes ?? new List<int>())
            {
                AppConfig.FileSystem.FileDelete(this.ColFilePath(colIdx));
            }
        }

        public static void FromDownload(DataSourceData data, DateTime lastUpdated, int priority)
        {
            // Either creates the record or refreshes it from the download, then stores the rows
            // unless the source is an existing hosted connector or an app type.
            var isNew = false;
            var item = Get(data.Id);
            if (item == null)
            {
                isNew = true;
                item = new DataSource { Id = data.Id, ProviderId = data.ProviderId };
            }
            else if (AppDataSource.IsAppType(item.Id) && !item.ETag.HasValue())
            {
                // fancy way to force update embedded tables on single update
                isNew = true;
            }

            item.ETag = data.ETag;
            item.LastUpdated = lastUpdated;
            item.Name = data.Name;
            item.ExternalId = data.ExternalId;
            item.HeadersJsv = data.HeadersJsv;
            item.SortOrderJsv = data.SortOrderJsv;
            item.Interaction = data.Interaction;
            item.InteractTarget = data.InteractTarget;
            item.InteractColumn = data.InteractColumn;
            item.ApplyFiltersToAllScreens = data.ApplyFiltersToAllScreens;

            if (item.Headers != null)
            {
                // Every header that refers to another data source schedules that source for
                // download at the same priority.
                foreach (var h in item.Headers.Where(h => h.RefId.HasValue && h.RefId.Value != Guid.Empty))
                {
                    TransferScheduler.DataSourceIfNotExists(h.RefId.Value, priority);
                }
            }

            var connectorType = DataSourceConnectorType.None;
            // The connector type arrives as text and is compared with the HostedGet enum name; any
            // other value is stored as None.
            if (data.ConnectorType == DataSourceConnectorType.HostedGet.ToString())
            {
                connectorType = DataSourceConnectorType.HostedGet;
                var oldConfig = HostedGetConfig.Get(item.ConnectorConfig);
                var newConfig = HostedGetConfig.Get(data.ConnectorConfig);
                // When the hosted target URL differs, ignoring case, ConnectorLastUpdated is
                // cleared.
                if (!(oldConfig?.TargetUrl).FastEqualsIgnoreCase(newConfig?.TargetUrl))
                {
                    item.ConnectorLastUpdated = String.Empty;
                }
            }
            item.ConnectorType = connectorType;
            item.ConnectorConfig = data.ConnectorConfig;

            if (isNew)
            {
                item.Create();
            }
            // Existing hosted connector sources only have their settings saved here; their rows
            // arrive later through FromHostedConnector.
            if (!isNew && item.ConnectorType == DataSourceConnectorType.HostedGet)
            {
                item.Update();
                return;
            }
            if(!AppDataSource.IsAppType(item.Id))
            {
                // The file writes and cache changes in FromDownloadRows run while holding this
                // id's lock object.
                lock (item.GetLockObj())
                {
                    item.FromDownloadRows(data);
                }
            }
            
            // New items were already inserted by Create before their rows were written, so the
            // Update calls inside FromDownloadRows find a stored record.
            if (!isNew)
            {
                item.Update();
            }
        }

        private bool FromDownloadRows(DataSourceData data)
        {
            // Handles three payload shapes in order: columns already split into shards are written
            // as they are; a full row list is split and written; a list of new and deleted rows is
            // merged into HashRows. It returns true on every path.
            if (data.ShardedJsvColumns != null)
            {
                for (var i = 0; i < data.ShardedJsvColumns.Count; i++)
                {
                    var path = this.ColFilePath(i);
                    // Payload column i is written to column file i, encrypted when
                    // AppConfig.UseEncryption is set.
                    AppConfig.FileSystem.FileWriteText(path, data.ShardedJsvColumns[i], AppConfig.UseEncryption);
                }
                if (data.ShardedJsvColumns.Count > 0)
                {
                    // The row count is the length of the first shard; for example, a first shard
                    // holding 120 strings sets RowCount to 120.
                    this.RowCount = data.ShardedJsvColumns[0]?.FromJsv<List<string>>()?.Count ?? 0;
                }
                // Dropping the cached rows makes the next load read the files just written.
                RemoveCachedRows();
                this.Update();
            }
            else if (!string.IsNullOrEmpty(data.ItemsJsv))
            {
                var rows = data.ItemsJsv.FromJsv<List<RowData>>();
                this.ShardRowsToDisk(rows, AllColumnIndexes);
            }
            else if (!string.IsNullOrEmpty(data.NewItemsJsv) || (data.DeletedItems != null && data.DeletedItems.Count > 0))
            {
                HashSet<RowData> newRows = null;
                if (!string.IsNullOrEmpty(data.NewItemsJsv))
                {
                    newRows = data.NewItemsJsv.FromJsv<HashSet<RowData>>();
                }
                if (newRows == null || newRows.Count == 0)
                {
                    // With no new rows and no deletions there is nothing to merge, so no files are
                    // rewritten.
                    if (data.DeletedItems == null || data.DeletedItems.Count == 0)
                    {
                        return true;
                    }
                }

                if(data.DeletedItems != null && data.DeletedItems.Count > 0)
                {
                    foreach (var item in data.DeletedItems)
                    {
                        // A deleted item is matched by a one-cell row holding only the given
                        // value.
                        var deleted = new RowData { Data = new List<string>(new[] { item}) };
                        HashRows.Remove(deleted);
                    }
                }
                if (newRows != null && newRows.Count > 0)
                {
                    foreach (var row in newRows)
                    {
                        // The row is removed before it is added, because HashSet.Add leaves an
                        // existing equal entry in place; doing both makes the incoming row replace
                        // the old one.
                        HashRows.Remove(row);
                        HashRows.Add(row);
                    }
                }

                // All rows are written back, in the set's enumeration order.
                this.ShardRowsToDisk(this.HashRows, AllColumnIndexes);
            }
            return true;
        }

        public bool FromHostedConnector(HostedConnectorData data)
        {
            // A non-empty Rows list replaces the whole table. Otherwise the deltas are merged in
            // the same way as in FromDownloadRows, with deleted rows matched by their first
            // element. Null or empty deleted entries are skipped.
            if (data.Rows != null && data.Rows.Count > 0)
            {
                var rows = RowsFromHostedConnectorData(data.Rows);
                this.ShardRowsToDisk(rows, AllColumnIndexes);
            }
            else if (((data.NewRows != null && data.NewRows.Count > 0) || (data.DeletedRows != null && data.DeletedRows.Count > 0)))
            {
                if (data.DeletedRows != null && data.DeletedRows.Count > 0)
                {
                    foreach (var dataRow in data.DeletedRows)
                    {
                        if (dataRow != null && dataRow.Count >= 1)
                        {
                            var row = new RowData { Data = new List<string>(new[] { dataRow[0] }) };
                            HashRows.Remove(row);
                        }
                    }
                }
                if (data.NewRows != null && data.NewRows.Count > 0)
                {
                    var newRows = RowsFromHostedConnectorData(data.NewRows);
                    foreach (var row in newRows)
                    {
                        HashRows.Remove(row);
                        HashRows.Add(row);
                    }
                }

                this.ShardRowsToDisk(this.HashRows, AllColumnIndexes);
            }

            return true;
        }

        private List<RowData> RowsFromHostedConnectorData(List<List<string>> dataRows)
        {
            var rows = new List<RowData>();
            foreach (var dataRow in dataRows)
            {
                if (dataRow == null || dataRow.Count == 0)
                {
                    continue;
                }

                // Each row is padded or cut to the header count; for example, with 3 headers an
                // incoming ["a"] becomes ["a", "", ""], and extra cells are dropped.
                var row = new RowData { Data = new List<string>(this.Headers.Count) };
                for (int i = 0; i < Headers.Count; i++)
                {
                    if (dataRow.Count > i)
                    {
                        row.Data.Add(dataRow[i]);
                    }
                    else
                    {
                        row.Data.Add(string.Empty);
                    }
                }
                rows.Add(row);
            }

            if (rows.Count == 0)
            {
                // When no usable rows came in, one placeholder row with "No data found" in every
                // column is returned, so the written table is never empty.
                rows.Add(new RowData { Data = new List<string>(this.Headers.Count) });
                foreach(var hdr in Headers)
                {
                    rows[0].Data.Add("No data found");
                }
            }

            return rows;
        }

        /// <summary>
        /// Shared across all instances and guarded by locking on the dictionary. For each id, it
        /// holds the loaded rows and the column indexes filled in them.
        /// </summary>
        private static Dictionary<Guid, DataSourceRowCache> _rowCache = new Dictionary<Guid, DataSourceRowCache>();
        private class DataSourceRowCache
        {
            public List<int> ColumnsLoaded { get; set; }
            public List<RowData> Rows { get; set; }
        }

        public static void ClearRowCache()
        {
            lock (_rowCache)
            {
                _rowCache?.Clear();
            }
        }

        private void RemoveCachedRows()
        {
            lock (_rowCache)
            {
                _rowCache.Remove(this.Id);
            }
        }
        
        public void ShardRowsToDisk(ICollection<RowData> rows, List<int> columns)
        {
            if (AppDataSource.IsAppType(this.Id))
            {
                return; 
            }

            // Every column listed is written, so columns that are not passed keep their old shard
            // files.
            columns = columns.Distinct().ToList(); // Distinct to avoid a double read from DB
            lock (GetLockObj())
            {
                try
                {
                    var jsvShards = new Dictionary<int, List<string>>();
                    foreach (var colIdx in columns)
                    {
                        jsvShards.Add(colIdx, new List<string>());
                    }

                    foreach (var rowItem in rows)
                    {
                        foreach (var colIdx in columns)
                        {
                            if (colIdx >= rowItem.Data.Count)
                            {
                                // A missing or null cell is written as an empty string, so each
                                // shard holds one entry per row and the rows stay aligned by
                                // position across the files.
                                jsvShards[colIdx].Add(string.Empty);
                            }
                            else
                            {
                                jsvShards[colIdx].Add(rowItem.Data[colIdx] ?? string.Empty);
                            }
                            // For image columns, a non-empty cell whose download formula passes
                            // has its file requested while the rows are written.
                            if (colIdx < rowItem.Data.Count && rowItem.Data[colIdx].HasValue() && this.Headers[colIdx].DataType == ItemDataType.Image && AutoDownloadImages(rowItem, colIdx))
                            {
                                FileLoader.RequestFilePath(rowItem.Data[colIdx], null, true, false);
                            }
                        }
                    }

                    foreach (var colIdx in columns)
                    {
                        var jsvColIdxPath = this.ColFilePath(colIdx);
                        // FileMode.Create truncates an existing shard before it is written.
                        using (var sw = AppConfig.FileSystem.FileOpen(jsvColIdxPath, FileMode.Create))
                        {
                            using (var writer = new StreamWriter(sw))
                            {
                                TypeSerializer.SerializeToWriter(jsvShards[colIdx], writer);
                                writer.Close();
                                sw.Close();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The id and the column count are attached to the exception before it is
                    // rethrown.
                    ex.Data.Add("DS Id", this.Id);
                    ex.Data.Add("Column Count", this.Headers.Count);
                    throw;
                }

                // do last incase shards fail, keep using old rows
                RemoveCachedRows();
            }
            // RowCount is taken from the collection just written and saved after the lock is
            // released.
            this.RowCount = rows.Count;
            this.Update();
        }

        void CacheRows(List<RowData> loadedRows, List<int> loadedCols)
        {
            // Callers hold the _rowCache lock. An existing entry has the loaded columns copied
            // into its rows by position, skipping indexes outside a row's cells or past the loaded
            // rows. A new entry stores the list and its columns as they are.
            if (_rowCache.ContainsKey(this.Id))
            {
                for (var row = 0; row < _rowCache[this.Id].Rows.Count; row++)
                {
                    var rowItem = _rowCache[this.Id].Rows[row];
                    foreach (var colIdx in loadedCols)
                    {
                        if (colIdx >= 0 && colIdx < rowItem.Data.Count)
                        {
                            if (row < loadedRows.Count)
                            {
                                rowItem.Data[colIdx] = loadedRows[row].Data[colIdx];
                            }
                        }
                    }
                }
            }
            else
            {
                var item = new DataSourceRowCache
                {
                    ColumnsLoaded = loadedCols,
                    Rows = loadedRows
                };
                _rowCache.Add(this.Id, item);
            }
        }

        /// <summary>
        /// Holds the column being read when a load fails, so the error message can name it.
        /// </summary>
        int _lastColLoaded;
        List<RowData> LoadRowsFromShards(List<int> columns)
        {
            try
            {
                try
                {
                    // The first failure is retried only when a cache entry exists, after dropping
                    // that entry and reading from disk again. With no cache entry, the error goes
                    // straight to the outer handler.
                    _lastColLoaded = 0;
                    return LoadRowsFromShardsInternal(columns);
                }
                catch (Exception)
                {
                    // jsv failing to deserialize due to bad/corrupted download or differences between jsv loaded from disk and jsv generated
                    bool hasCache;
                    lock (_rowCache)
                    {
                        hasCache = _rowCache.ContainsKey(this.Id);
                    }
                    if (!hasCache)
                    {
                        throw;
                    }

                    // in case a cached row is broken jsv wise
                    RemoveCachedRows();
                    _lastColLoaded = 0;
                    return LoadRowsFromShardsInternal(columns);
                }
            }
            catch (Exception ex)
            {
                // probably jsv corruption reading from disk now, re-download ds
                // should be caught this when displaying DS but for table lookups it occurs here
                this.ReDownload(Transfer.PRIORITY_REALTIME);
                RemoveCachedRows();

                AppConfig.Logger.Error("DataSource.LoadFromShards", ex, null);
                throw new ArgumentException(AppStrings.Current.FailedToLoadColumn.FormatWith(_lastColLoaded, Name));
            }
        }

        public void ReDownload(int priority)
        {
            AppConfig.DeviceInfo.ShowNotification(AppStrings.Current.AppName, AppStrings.Current.Synchronising);
            // Hosted connector sources are fetched again through the hosted schedule, and the
            // method returns without touching LastUpdated or ETag.
            if (ConnectorType == DataSourceConnectorType.HostedGet)
            {
                TransferScheduler.HostedDataSources(priority, this.Id, true);
                TransferWorker.Start(null, priority, false);
                return;
            }
            // LastUpdated and ETag are cleared and saved before the transfer is queued; a transfer
            // is created only when none is already queued for this id.
            this.LastUpdated = DateTime.MinValue;
            this.ETag = string.Empty;
            Update();
            if (Transfer.Get(Id, TransferType.DataSources) == null)
            {
                new Transfer { TransferType = TransferType.DataSources, TypeId = Id, ProviderId = AppConfig.Provider.Id, Priority = priority }.Create();
            }
            TransferWorker.Start(null, priority);
        }

        List<RowData> LoadRowsFromShardsInternal(List<int> columns)
        {
            DataSourceRowCache cached = null;
            var remainingColumnsToRead = columns.ToList();
            lock (_rowCache)
            {
                if (_rowCache.ContainsKey(this.Id))
                {
                    cached = _rowCache[this.Id];
                }
            }
            if (cached != null)
            {
                // When every requested column is already cached, a new list of the same row
                // objects is returned, so callers can reorder it without changing the cache.
                if (cached.ColumnsLoaded.ContainsAll(columns))
                {
                    return cached.Rows.ToList();
                }
                remainingColumnsToRead.RemoveAll(c => cached.ColumnsLoaded.Contains(c));
            }
            var rows = cached?.Rows ?? new List<RowData>();
            var isNewRowCache = cached == null;
            var serializer = new TypeSerializer<List<string>>();
            
            // App-type sources take their rows from AppDataSourceFactory and never use shards or
            // the row cache.
            if (AppDataSource.IsAppType(Id))
            {
                return AppDataSourceFactory.GetRowsFor(this); // includes filtering
            }

            lock (GetLockObj())
            {
                foreach (var colIdx in remainingColumnsToRead)
                {
                    _lastColLoaded = colIdx;
                    // Column indexes at or past the header count are skipped.
                    if (colIdx >= Headers.Count)
                    {
                        continue;
                    }
                    // currently all shards are strings, shard per col
                    List<string> jsvBlock = null;
                    var jsvColIdxPath = ColFilePath(colIdx);
                    // FileMode.Open throws when a shard file is missing, and LoadRowsFromShards
                    // then handles the failure by queuing a download.
                    using (var sw = AppConfig.FileSystem.FileOpen(jsvColIdxPath, FileMode.Open))
                    {
                        using (var reader = new StreamReader(sw))
                        {
                            jsvBlock = serializer.DeserializeFromReader(reader);
                            reader.Close();
                            sw.Close();
                        }
                    }
                    if (jsvBlock != null)
                    {
                        for (var rowIdx = 0; rowIdx < jsvBlock.Count; rowIdx++)
                        {
                            if (isNewRowCache)
                            {
                                // The first shard read creates the rows, each with one empty cell
                                // per header and Index set to its position.
                                var data = new List<string>();
                                // AddCell to ensure columns count correct 
                                foreach(var hdr in Headers)
                                {
                                    data.Add(string.Empty);
                                }
                                rows.Add(new RowData
                                {
                                    Data = data,
                                    Index = rowIdx
                                });
                            }
                            try
                            {
                                // A later shard holding more entries than the first fails here on
                                // the row index, and that failure takes the same path as a corrupt
                                // file.
                                rows[rowIdx].Data[colIdx] = jsvBlock[rowIdx];
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                        }
                        // Once a shard has produced rows, the columns that follow fill those rows
                        // instead of creating new ones; an empty first shard leaves the flag set.
                        isNewRowCache = isNewRowCache && !rows.HasValues();
                    }
                }
            }
            if (cached != null)
            {
                // The cached columns are added so the column list passed to CacheRows covers every
                // filled column.
                remainingColumnsToRead.AddRange(cached.ColumnsLoaded);
            }
            lock (_rowCache)
            {
                CacheRows(rows, remainingColumnsToRead);
                // Returns a new list of the cached row objects while still holding the lock.
                return _rowCache[this.Id].Rows.ToList();
            }
        }

        public bool AutoDownloadImages(RowData item, int colIdx)
        {
            var download = this.Headers[colIdx].DownloadImagesFormula;
            // No formula means no download. An XPathException while evaluating the formula is also
            // treated as no download.
            if (string.IsNullOrEmpty(download))
            {
                return false;
            }
            var itemHeader = this.Headers[colIdx];
            EvalContext.SetVariables(null);
            EvalContext.SetVariable("this", item.CellString(colIdx) ?? string.Empty);
            var regexThis = FormulaUtils.RegexThis;
            var rowFormula = new RowFormula(download, FormulaPlaceholderType.This, Headers);
            rowFormula.Prepare();
            var downloadForFormula = false;
            try
            {
                downloadForFormula = rowFormula.IsTrueForFormula(item, Headers, null);
            }
            catch (XPathException)
            {
            }
            
            return downloadForFormula;
        }

        private String FiltersPath(Guid? screenId = null)
        {
            // For example, "filters-{id}.jsv" for filters shared by all screens, or
            // "filters-{id}--{screenId}.jsv" for one screen.
            var filtersFileName = $"filters-{this.Id}";
            if (screenId != null)
            {
                filtersFileName += $"--{screenId}";
            }
            return Path.Combine(AppConfig.DataSourcesPath, filtersFileName + ".jsv");
        }

        /// <summary>
        /// Set from each download; when true, one filter file is used for every screen.
        /// </summary>
        public bool ApplyFiltersToAllScreens { get; set; } = true;


        public List<RowFormula> ReadFilters(Guid? screenId)
        {
            var jsvPath = FiltersPath(ApplyFiltersToAllScreens ? (Guid?)null : screenId);
            // When filters are shared, any old per-screen file for this screen is deleted, so only
            // the shared file is read.
            if (this.ApplyFiltersToAllScreens)
            {
                var screenFilterPath = FiltersPath(screenId);
                if (AppConfig.FileSystem.FileExists(screenFilterPath))
                {
                    AppConfig.FileSystem.FileDelete(screenFilterPath);
                }
            }
            if (!AppConfig.FileSystem.FileExists(jsvPath))
            {
                // A missing file returns null, while a file written by WriteFilters from a null
                // list reads back as an empty list.
                return null;
            }

            List<RowFormula> result = null;
            using (var sw = AppConfig.FileSystem.FileOpen(jsvPath, FileMode.Open))
            {
                using (var reader = new StreamReader(sw))
                {
                    result = new TypeSerializer<List<RowFormula>>().DeserializeFromReader(reader);
                    reader.Close();
                    sw.Close();
                }
            }

            return result;
        }
        public void WriteFilters(Guid screenId, List<RowFormula> filters)
        {
            if (filters == null)
            {
                filters = new List<RowFormula>();
            }
            // Chooses the shared or per-screen file by the same rule as ReadFilters.
            var jsvPath = FiltersPath(ApplyFiltersToAllScreens ? (Guid?)null : screenId);
            var serializedFilters = filters.ToJsv();

            AppConfig.FileSystem.FileWriteText(jsvPath, serializedFilters, AppConfig.UseEncryption);
        }

        public string GetDateFormat()
        {
            // Only app-type sources get a date format: the provider's, or a fixed pattern when
            // none is set. Other sources return null, which LoadRows passes to FilterAndDistinct.
            if (AppDataSource.IsAppType(this.Id))
            {
                var result = AppConfig.Provider.Config.GetDateTimeFormat();
                if (!result.HasValue())
                {
                    result = "dd-MMM-yyyy HH:mm:ss";
                }
                return result;
            }
            return null;
        }
    }
}
