/*
 * Drives a screen that lists rows of a downloaded data source. InitialiseModel resolves the screen
 * model, its layout parts, the data source, saved user filters and an optional default filter or
 * start key, then subscribes to data-source update and filter messages; InitialisePage wires the
 * search box, the filter and clear buttons and the list. Load fetches rows under the combined
 * filters, resolves the display columns, sorts the rows and calls FilterRows, which applies the
 * search text and passes the result to UpdateListUI to rebuild FilteredRows with group header
 * rows. Typing in the search box is debounced on a background scheduler, and a ticket counter lets
 * a newer search abandon an older one. GetListItem renders FilteredRows entries on demand, and
 * ItemTapped runs the row interaction, whose placeholders are filled from the last selected row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using TinyMessenger;
using ServiceStack;

namespace Synotec.Mobile.Presenters
{
    public class ListingPR : ScreenPresenterBase<ListingScreen, ListingVPage>
    {
	    /// <summary>
	    /// Tokens for the three messenger hub subscriptions; UnSubscribeFromMessengerHub releases
	    /// them and sets each back to null.
	    /// </summary>
	    private TinyMessageSubscriptionToken _dsUpdateStartToken;
	    private TinyMessageSubscriptionToken _dsUpdateEndToken;
	    private TinyMessageSubscriptionToken _filtersToken;

        /// <summary>
        /// User-chosen filters, persisted per screen through DataSource.ReadFilters and
        /// WriteFilters and combined with _defaultFilter in GetAllFilters.
        /// </summary>
        private List<RowFormula> _userFilters;
        private RowFormula _defaultFilter;
        /// <summary>
        /// Row used to fill placeholders in PrepareInteraction; set by ItemTapped, or once from
        /// StartAtKey in SetupItems.
        /// </summary>
        private RowData _lastSelected;
        private bool _disableCondStyles;

        /// <summary>
        /// Cap on rows shown for a search; FilterRows keeps one extra row so UpdateListUI can tell
        /// that more matches exist.
        /// </summary>
        private const int _maxResultsDisplayed = 50;
        /// <summary>
        /// Placeholder in FilterBar.SearchRegex that is replaced with the escaped search text.
        /// </summary>
        private const string REGEXSEARCHTERMPARAMETER = "{{this}}";
        /// <summary>
        /// Debounce delay for the search box and clear button: each keystroke reschedules
        /// FilterRows, so it runs once typing pauses for this long.
        /// </summary>
        public const int FILTER_DELAY_MS = 500;
        private BackgroundScheduler _filterScheduler;
        /// <summary>
        /// Generation counter for searches: each FilterRows pass takes a new ticket and gives up
        /// once a later pass has taken a higher one.
        /// </summary>
        private int _filterTicket;
        /// <summary>
        /// Set while the user types or clears the search, and used by ReloadInternal to skip
        /// background reloads; OnResume and InitialiseModel reset it.
        /// </summary>
        public bool IsUserInteracting { get; set; }
        /// <summary>
        /// Makes StartAtKey select a row only on the first SetupItems call, not on later reloads.
        /// </summary>
        private bool _firstRun = true;

        public ListingPR() {
            FilteredRows = new List<RowData>();
        }

	    /// <summary>
	    /// parameters[0] must be the screen Guid; an optional parameters[1] string is either a
	    /// target formula, which becomes the default filter, or a row key to start at.
	    /// </summary>
	    protected override void InitialiseModel(params object[] parameters) {
		    base.InitialiseModel(parameters);
		    // The scheduler runs FilterRows on the background worker, which is why FilterRows
		    // checks its ticket while looping over rows.
		    _filterScheduler = BgWorker.GetScheduler(FilterRows);

            IsUserInteracting = false;
            Model = Screen.Get<ListingScreen>((Guid)parameters[0]);
		    FilterBar = Model.Layout.GetFilterBar();
		    RowLine = Model.Layout.GetRowLine();

		    if (GetNavBarDesign() is ListingDesignControl navBar) {
                _disableCondStyles = navBar.DSDisableCondStyles.IsTrue();
            }

		    try
		    {
			    // On failure the error is logged and shown and the method returns early, so no
			    // messenger subscriptions are made for this screen.
			    DataSource = TransferScheduler.CheckAndDownloadDataSource(Model.DataSourceIds[0]);
			    // Filters already held in memory are kept and are not re-read from storage.
			    _userFilters ??= DataSource.ReadFilters(Model.Id);
		    }
		    catch (Exception e)
		    {
			    AppConfig.Logger.Error(e);
			    ShowCriticalError(e.Message);
			    return;
            }

            // Any non-null parameters[1] is read as a string.
            if (parameters.Length > 1 && parameters[1] != null) {
                string param = parameters[1] as string;

				// Check if we've been supplied a default filter vs. open target
                if (FormulaUtils.RegexTarget.IsMatch(param))
                    _defaultFilter = new RowFormula(param, FormulaPlaceholderType.Target);
				else
					StartAtKey = param;
            }

            // A filter passed as a parameter takes precedence; the FilterBar default filter is
            // used only when none was supplied.
            if (_defaultFilter == null && FilterBar.DefaultFilter.HasValue())
                _defaultFilter = new RowFormula(FilterBar.DefaultFilter, FormulaPlaceholderType.This, DataSource.Headers);

	        // Drops any earlier subscriptions first, so running initialisation again does not
	        // register each handler twice.
	        UnSubscribeFromMessengerHub();
	        // Each handler ignores messages that belong to other data sources.
	        _dsUpdateStartToken = AppConfig.MessengerHub.Subscribe((DSUpdateStartMessage m) => {
		        if (m.DataSourceId != DataSource.Id) return;
		        SetBusy(true, VirtualUI.T.Loading);
	        });

	        _dsUpdateEndToken = AppConfig.MessengerHub.Subscribe((DSUpdateEndMessage m) => {
		        if (m.DataSourceId != DataSource.Id) return;

		        if (!string.IsNullOrWhiteSpace(m.ErrorMessage))
			        ShowAlert(VirtualUI.T.DataSourceUpdateError.FormatWith(m.ErrorMessage));

		        // Rows are reloaded only when the update actually changed the data source; the
		        // busy indicator is cleared either way.
		        if (m.DataSourceChanged) {
			        try {
				        Load();
                    }
			        catch (Exception e) {
				        AppConfig.Logger.Error(e);
			        }
		        }

		        SetBusy(false);
	        });

	        // New filters come back from the filter screen: rows are reloaded under them and then
	        // saved for this screen.
	        _filtersToken = AppConfig.MessengerHub.Subscribe((FilterState m) => {
		        if (m.DataSourceId != DataSource.Id) return;
		        _userFilters = m.Filters;

		        try {
			        Load();
			        DataSource.WriteFilters(Model.Id, _userFilters);
		        }
		        catch (Exception e) {
			        AppConfig.Logger.Error(e);
		        }

		        // If Load failed, IsLoaded stays false and the busy indicator stays shown.
		        SetBusy(!IsLoaded, VirtualUI.T.Loading);
	        });
		}

		protected override void InitialisePage() {
            base.InitialisePage();
            var page = Page;

			page.SearchContainer.BgColor = DefaultRowBg;

	        page.EmptyListIndicator.BgColor = DefaultRowBg;

	        // Each text change reschedules the filter pass and refreshes the search container so
	        // the clear button's visibility is re-evaluated.
	        page.SearchBox.Set(text: null, placeholderFn: SearchHint, textChanged: _ => {
		        _filterScheduler.Schedule(FILTER_DELAY_MS);
		        IsUserInteracting = true;
                Page.SearchContainer.UpdateUI();
	        });

	        page.FilterBtn.Set(
		        visibleFn: v => FilterBar != null && FilterBar.AllowFilter.IsTrue(),
		        tapped: () => {
			        AppConfig.Navigation.Navigate(
				        NavigateRequest.To(AppView.Filter, DataSource.Id, new FilterState { Filters = _userFilters })
			        );
		        });

	        // The clear button shows when there is search text, or when filtering is allowed and
	        // user filters are set.
	        page.ClearBtn.Set(
		        visibleFn: v => 
			        FilterBar != null && (
				        Page.SearchBox.Text.HasValue() || 
				        FilterBar.AllowFilter.IsTrue() && _userFilters.HasValues()
			        ),
		        tapped: () => {
			        Page.SearchBox.Text = string.Empty;

			        // Only a change to the filters needs a full Load; clearing search text alone
			        // just re-runs the filter pass.
			        if (FilterBar.AllowFilter.IsTrue() && _userFilters.HasValues()) {
				        _userFilters.Clear();
				        Load();
				        DataSource?.WriteFilters(Model.Id, _userFilters ?? new List<RowFormula>());
			        }

			        _filterScheduler.Schedule(FILTER_DELAY_MS);
			        IsUserInteracting = true;
                    Page.SearchContainer.UpdateUI();
		        });

	        page.ItemsList.Set(
		        GetListItem, 
		        ItemTapped,
		        visibleFn: v => FilteredRows.Count > 0
	        );

	        page.EmptyListIndicator.VisibleFn = v => FilteredRows.Count == 0;
	        page.EmptyListIndicator.Title.TextFn = v => string.Format(VirtualUI.T.ScreenIsEmpty, Title);
	        page.EmptyListIndicator.Icon.Icon = SystemIcon.List.ToString();
		}

        protected override ScreenDesignControlBase GetNavBarDesign()
            => Model?.Layout.GetTitleBar();

        /// <summary>
        /// Returns false, loading nothing, when the base class declines or when a background reload
        /// arrives while the user is typing, so the list does not change under them.
        /// </summary>
        protected override bool ReloadInternal(bool callerIsBackground, bool force) {
	        if (!base.ReloadInternal(callerIsBackground, force))
		        return false;

	        if (IsUserInteracting && callerIsBackground)
		        return false;

            SetBusy(true, VirtualUI.T.Loading);
            Load();
			return true;
		}

        /// <summary>
        /// Order matters: rows are loaded under the filters, then column indexes are resolved, the
        /// rows are sorted, and only then does FilterRows build the visible list.
        /// </summary>
        public void Load() {
            try {

                List<int> colBinds = Model.GetDSColumnBinds(DataSource.Headers);
                // Column 1 is the title column when none is bound; it is always requested so that
                // rows have a title to show.
                int titleColBind = RowLine.DSTitleBind ?? 1;
                colBinds.AddIfNotExists(titleColBind);
				// The list is replaced by what GetDisplayRuleBinds returns.
				colBinds = DataSource.GetDisplayRuleBinds(colBinds);
                
                DataSource.LoadRows(colBinds, false, filters: GetAllFilters());
                SetBindIndexes();
                SetupItems();
                IsLoaded = true;
                
                FilterRows();

                SetBusy(false);
            }
            catch (Exception e) {
                HasCriticalError = true;
                IsLoaded = false;

                // A filter exception clears the saved user filters, so the next load does not fail
                // on the same filters.
                if (e is DataSourceFilterException) {
                    _userFilters?.Clear();
                    DataSource.WriteFilters(Model.Id, _userFilters ?? new List<RowFormula>());
                }

                ShowCriticalError(e.Message, e);
            }
        }

        /// <summary>
        /// Returns user filters followed by the default filter. When user filters exist and
        /// OverrideDefaultFilter is true, the default filter is left out; with no user filters the
        /// default filter always applies if set.
        /// </summary>
        private List<RowFormula> GetAllFilters() {
	        var filters = new List<RowFormula>();

	        if (_userFilters.HasValues()) {
		        filters.AddRange(_userFilters);

		        if (FilterBar.OverrideDefaultFilter.HasValue)
			        if (FilterBar.OverrideDefaultFilter.Value)
				        return filters;
	        }

	        if (_defaultFilter != null)
		        filters.Add(_defaultFilter);

	        return filters;
        }

        /// <summary>
        /// Turns the row line bindings into column indexes, using -1 for a column that is not in
        /// range, and picks the sort order, grouping and group styling used by SetupItems,
        /// UpdateListUI and GetListItem.
        /// </summary>
        private void SetBindIndexes() {
            GroupBy = null;

            TitleColumnIndex = DataSource.GetColumnIndexIfInRange(RowLine.DSTitleBind);
            TitleStyle = RowLine.DSTitleStyle ?? new ScreenDesignFontStyle();

            TitleRightColumnIndex = DataSource.GetColumnIndexIfInRange(RowLine.DSTitleRightBind);
            TitleRightStyle = RowLine.DSTitleRightStyle;

            SubLeftColumnIndex = DataSource.GetColumnIndexIfInRange(RowLine.DSSubtitleBind);
            SubLeftStyle = RowLine.DSSubtitleStyle;

            SubRightColumnIndex = DataSource.GetColumnIndexIfInRange(RowLine.DSSubtitleRightBind);
            SubRightStyle = RowLine.DSSubtitleRightStyle;

            ThumbColumnIndex = DataSource.GetColumnIndexIfInRange(RowLine.DSThumbnailBind);
            ThumbColumnType = ThumbColumnIndex != -1 ? DataSource.Headers[ThumbColumnIndex].DataType : ItemDataType.String;

            // A FilterBar order takes precedence over the row line order; with neither, the list
            // sorts ascending on the first bound column among title, title right, subtitle and
            // subtitle right, or on column 1.
            OrderBy = FilterBar.DSOrderBind ?? RowLine.DSOrderBind;
            if (OrderBy == null) {
                OrderBy = new RowSortOrder { Type = RowSortType.Asc };
                OrderBy.Header = TitleColumnIndex != -1 ? TitleColumnIndex 
                    : TitleRightColumnIndex != -1 ? TitleRightColumnIndex 
                    : SubLeftColumnIndex != -1 ? SubLeftColumnIndex 
                    : SubRightColumnIndex != -1 ? SubRightColumnIndex : 1;
            }
            // Clamps the sort column to the last header: with 10 headers, a bound column 12
            // becomes 9.
            OrderBy.Header = DataSource.GetColumnIndexIfInRange(Math.Min(OrderBy.Header, DataSource.Headers.Count - 1));
                      
            GroupBy = FilterBar.DSGroupBind;
            if (GroupBy == null) {
                if (RowLine.DSGroupByBind.HasValue)
                    GroupBy = new RowSortOrder {
                        Header = RowLine.DSGroupByBind.Value,
                        Type = RowSortType.Asc
                    };
            }
            
            // A group column beyond the loaded headers turns grouping off instead of failing.
            if (GroupBy != null && GroupBy.Header >= DataSource.Headers.Count) {
	            GroupBy = null;
            }

            DefaultGroupBg = FilterBar.DSGroupBg.HasValue() ? FilterBar.DSGroupBg : VirtualUI.S.Color_QuestionTextBg;
            GroupByStyle = FilterBar.DSGroupStyle;

            if (GroupByStyle == null)
                GroupByStyle = new ScreenDesignFontStyle {
                    Size = ScreenDesignFontSize.Large,
                    Color = VirtualUI.S.Color_TextDark,
                    Decor = ScreenDesignFontDecor.Bold
                };
        }

        /// <summary>
        /// Sorts DataSource.Rows in place. By default the group column is sorted first, which keeps
        /// equal group values together for the header insertion in UpdateListUI; "Order then Group"
        /// puts the group column second.
        /// </summary>
        private void SetupItems() {
            List<RowSortOrder> sortOrders = new List<RowSortOrder> { OrderBy };
            if (GroupBy != null) {
                int grpIdx = FilterBar.SortPriority == "Order then Group" ? 1 : 0;
                sortOrders.Insert(grpIdx, GroupBy);
            }

			DataSource.Rows.FastSort(DataSource.Headers, sortOrders, DataSource.GetDateFormat());

			// Matches rows by their Value(), on the first run only.
			if (_firstRun && !string.IsNullOrEmpty(StartAtKey))
                _lastSelected = DataSource.Rows.FirstOrDefault(i => i.Value() == StartAtKey);

            _firstRun = false;
        }

        /// <summary>
        /// Rebuilds FilteredRows under a lock on the list, inserting a header row with Index -1
        /// wherever the group value changes. Each header shares its Data with the first row of its
        /// group, and GetListItem reads the group text from it.
        /// </summary>
        private void UpdateListUI(List<RowData> rows, bool enforceMaxResults) {
            lock (FilteredRows) {
                FilteredRows.Clear();

                // Reserves room for headers as well: 120 rows that are grouped reserve 170 slots.
                int capacity = rows.Count + (GroupBy != null ? _maxResultsDisplayed : 0);
                if (FilteredRows.Capacity < capacity)
                    FilteredRows.Capacity = capacity;
                
                string lastGroup = null;
                foreach (var item in rows) {
                    if (GroupBy != null) {
                        // A null group value is treated as empty, so null and empty values share
                        // one header.
                        var v = item.Data[GroupBy.Header] ?? string.Empty;
                        if (lastGroup != v) {
                            lastGroup = v;
                            FilteredRows.Add(new RowData { Index = -1, Data = item.Data } );
                        }
                    }

                    FilteredRows.Add(item);
                }
            }

            // Results arrive trimmed to _maxResultsDisplayed + 1, so the extra row only marks that
            // more matches exist. For example, 51 matches show 50 rows plus the "more matches"
            // note. Group header rows added in UpdateListUI are not counted.
            if (enforceMaxResults && rows.Count > _maxResultsDisplayed) {
                // Removes the extra row, then any group header that this left with no rows under
                // it.
                FilteredRows.RemoveAt(FilteredRows.Count-1);
                if (FilteredRows.Count > 0 && FilteredRows[FilteredRows.Count-1].Index == -1)
                    FilteredRows.RemoveAt(FilteredRows.Count-1);
                Page.MoreInfo.Text = string.Format(VirtualUI.T.MoreMatches, _maxResultsDisplayed);
                Page.MoreInfo.Visible = true;
            } else {
                Page.MoreInfo.Text = string.Empty;
                Page.MoreInfo.Visible = false;
            }

            // The list and the empty indicator are refreshed after every rebuild, including when
            // no rows remain.
            Page.ItemsList.ReloadData(FilteredRows);
            Page.EmptyListIndicator.UpdateUI();
        }
        
        /// <summary>
        /// Returns a copy of the interaction whose value has This placeholders filled from
        /// _lastSelected; an empty value is passed through unchanged.
        /// </summary>
        protected override ScreenDesignInteraction PrepareInteraction(ScreenDesignInteraction interaction, string value) {
	        if (!string.IsNullOrEmpty(value)) {
		        bool parametersAllowed = ScreenDesignUtils.OpensScreenWithFormulaParameter(interaction);
		        value = FormulaUtils.ReplaceWithRowValues(value, _lastSelected, DataSource.Headers, FormulaPlaceholderType.This, parametersAllowed);
	        }
	        
	        return new ScreenDesignInteraction {
		        InteractionType = interaction.InteractionType,
		        InteractScreen = interaction.InteractScreen,
		        InteractValue = value
            };
        }
        
        /// <summary>
        /// IsReady stays false during the resume and also after a critical error, which returns
        /// early. An unloaded screen is force-reloaded; a loaded one only clears the busy
        /// indicator.
        /// </summary>
        public override void OnResume() {
            IsReady = false;
            if (HasCriticalError) return;
            base.OnResume();
	        IsUserInteracting = false;
            if (!IsLoaded)
                Reload(false, true);
            else
                SetBusy(false);
            Page.UpdateUI();
            IsReady = true;
        }

        public DataSource DataSource { get; set; }
        public bool IsLoaded { get; set; }
        public string StartAtKey { get; set; }

        public ListingDesignControl FilterBar { get; private set; }

        /// <summary>
        /// Shows the active filter columns in place of the usual hint: filters on Status and Owner
        /// give ", Status, Owner", trimmed to "Status, Owner".
        /// </summary>
        public string SearchHint(VTextBox v) {
            if (_userFilters != null && _userFilters.Count > 0) {
                string filters = string.Empty;
                foreach (var uf in _userFilters)
                    filters += ", " + uf.HeaderName;

                // With a single filter whose header name is empty the string is just ", ", so the
                // usual hint is shown.
                if (filters.Length > 2)
                    return $"{VirtualUI.T.Filter}: {filters.Substring(2)}";
            }

            return VirtualUI.T.AutoCompleteHint;
		}

        /// <summary>
        /// An empty search shows all rows with no cap. Otherwise rows are searched across the
        /// distinct display columns, and the result is capped at _maxResultsDisplayed plus one row
        /// that marks more matches.
        /// </summary>
        private void FilterRows() {
            if (!Page.SearchBox.Text.HasValue()) {
                UpdateListUI(DataSource.Rows, false);
                return;
            }

            // Any earlier pass still looping sees a higher ticket and returns without touching the
            // list.
            int ticket = ++_filterTicket;
            string searchBoxValue = Page.SearchBox.Text.ToLowerSafe();
            List<int> colBinds = new List<int> { TitleColumnIndex, TitleRightColumnIndex, SubLeftColumnIndex, SubRightColumnIndex };
            
            colBinds = colBinds.Distinct().ToList();
            
            var results = new List<RowData>();

            // Without a search regex, a first pass collects rows that MatchesText accepts, in sort
            // order, and stops once it holds 51 rows.
            if (string.IsNullOrEmpty(FilterBar.SearchRegex)) {
                foreach (var item in DataSource.Rows) {
                    if (ticket < _filterTicket)
                        return;

                    if (results.Count > _maxResultsDisplayed)
                        break;
                    
                    if (item.MatchesText(searchBoxValue, colBinds))
                        results.Add(item);
                }
            }

            // A configured regex has {{this}} replaced by the escaped lowercase search text;
            // otherwise the escaped text itself is the pattern. Both ignore case.
            Regex rx = FilterBar.SearchRegex.HasValue()
                ? new Regex(FilterBar.SearchRegex.Replace(REGEXSEARCHTERMPARAMETER, Regex.Escape(searchBoxValue)), RegexOptions.IgnoreCase | RegexOptions.Compiled)
                : new Regex($"({Regex.Escape(searchBoxValue)})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            var matches = new List<(int count, int length, RowData item)>();
            
            // The second pass runs only when the first pass found 50 rows or fewer.
            if (matches.Count + results.Count <= _maxResultsDisplayed) {
                foreach (var item in DataSource.Rows) {
                    if (ticket < _filterTicket)
                        return;
                    
                    // Skips rows the text pass already added, so a row is never listed twice.
                    if (results.Any(i => i.Equals(item))) continue;
                    
                    var m = item.RegexMatches(rx, colBinds);
                    if (m.HasValues())
                        matches.Add((m.Count(), m.Max(m => m.Length), item));
                }
            }
            
            // Regex matches follow the text matches, ranked by longest match and then by number of
            // matches.
            results.AddRange(matches.OrderByDescending(m=>m.length).ThenByDescending(m=>m.count).Select(m=>m.item));
            UpdateListUI(results.Take(_maxResultsDisplayed+1).ToList(), true);
        }
        public ListingDesignControl RowLine { get; private set; }

        public RowSortOrder OrderBy { get; private set; }
        public RowSortOrder GroupBy { get; private set; }

        public int TitleColumnIndex { get; private set; }
        public int TitleRightColumnIndex { get; private set; }
        public int SubLeftColumnIndex { get; private set; }
        public int SubRightColumnIndex { get; private set; }
        public int ThumbColumnIndex { get; private set; }
        public ItemDataType ThumbColumnType { get; private set; }

        public ScreenDesignFontStyle TitleStyle { get; private set; }
        public ScreenDesignFontStyle TitleRightStyle { get; private set; }
        public ScreenDesignFontStyle SubLeftStyle { get; private set; }
        public ScreenDesignFontStyle SubRightStyle { get; private set; }
        public ScreenDesignFontStyle GroupByStyle { get; private set; }

        public List<RowData> FilteredRows { get; private set; }

        /// <summary>
        /// False when the model, layout, row line or interaction is missing, or when the
        /// interaction type is None.
        /// </summary>
        public bool InteractionEnabled {
            get {
                if (Model == null || Model.Layout == null)
                    return false;
                if (Model.Layout.GetRowLine() is not { } rowLine || rowLine.Interaction == null)
                    return false;
                return Model.Layout.GetRowLine().Interaction.InteractionType != InteractionType.None;
            }
        }

        /// <summary>
        /// Ignores positions outside FilteredRows and rows without an interaction. The value is the
        /// fixed interaction value, or else the bound column if it lies within the row; a tap on a
        /// group header uses the data of the first row in its group.
        /// </summary>
        public void ItemTapped(VListView v, int position) {
            if (position < 0 || position >= FilteredRows.Count || 
                RowLine.Interaction == null || RowLine.Interaction.InteractionType == InteractionType.None) return;

            _lastSelected = FilteredRows[position];
            string value = string.Empty;

            if (RowLine.Interaction.InteractValue.HasValue())
                value = RowLine.Interaction.InteractValue;
            else if (RowLine.Interaction.InteractValueBind.HasValue && RowLine.Interaction.InteractValueBind.Value < _lastSelected.Data.Count)
                value = _lastSelected.Data[RowLine.Interaction.InteractValueBind.Value];

            // The row's cell in the sort column is passed along with the interaction.
            RunInteraction(RowLine.Interaction, value, _lastSelected.Data[OrderBy.Header]);            
        }

        
        /// <summary>
        /// Hex colour string; white when the row line sets no background.
        /// </summary>
        private string DefaultRowBg => RowLine.DSRowBg.HasValue() ? RowLine.DSRowBg : "FFFFFF";

        /// <summary>
        /// Builds the cell for FilteredRows[index]. A header row shows only the group value with
        /// group styling; a data row fills each bound column with its conditional style, then a
        /// thumbnail and a forward arrow when rows are tappable.
        /// </summary>
        private VListItem GetListItem(int index) {
	        RowData itemData = FilteredRows[index];
	        var listItem = new VListItem();

	        if (itemData.Index == -1) {
		        listItem.BgColor = GetGroupByBackgroundColor(itemData);
		        ScreenDesignUtils.ApplyDesignStyle(listItem.TitleLeft.Set(itemData.Data[GroupBy.Header]), GetGroupByStyle(itemData), VirtualUI.S.FontSize_M, 2);
		        listItem.ResolveExcludeds();
		        return listItem;
	        }

	        listItem.BgColor = GetRowBackgroundColor(itemData);
	        DataSource dataSource = DataSource;

	        if (TitleColumnIndex > -1) {
		        ScreenDesignFontStyle titleStyle = dataSource.GetStyleForRow(itemData, TitleColumnIndex, TitleStyle, _disableCondStyles);
		        ScreenDesignUtils.ApplyDesignStyle(listItem.TitleLeft.Set(itemData.CellString(TitleColumnIndex).ConvertNewLines()), titleStyle, VirtualUI.S.FontSize_M, 2);
	        }

	        if (TitleRightColumnIndex > -1) {
		        ScreenDesignFontStyle titleRightStyle = dataSource.GetStyleForRow(itemData, TitleRightColumnIndex, TitleRightStyle, _disableCondStyles);
		        ScreenDesignUtils.ApplyDesignStyle(listItem.TitleRight.Set(itemData.CellString(TitleRightColumnIndex).ConvertNewLines()), titleRightStyle, VirtualUI.S.FontSize_M, 2);
	        }

	        if (SubLeftColumnIndex > -1) {
		        ScreenDesignFontStyle subLeftStyle = dataSource.GetStyleForRow(itemData, SubLeftColumnIndex, SubLeftStyle, _disableCondStyles);
		        ScreenDesignUtils.ApplyDesignStyle(listItem.SubLeft.Set(itemData.CellString(SubLeftColumnIndex).ConvertNewLines()), subLeftStyle, VirtualUI.S.FontSize_S, 1);
	        }

	        if (SubRightColumnIndex > -1) {
		        ScreenDesignFontStyle subRightStyle = dataSource.GetStyleForRow(itemData, SubRightColumnIndex, SubRightStyle, _disableCondStyles);
		        ScreenDesignUtils.ApplyDesignStyle(listItem.SubRight.Set(itemData.CellString(SubRightColumnIndex).ConvertNewLines()), subRightStyle, VirtualUI.S.FontSize_S, 1);
	        }

	        // Only column indexes above 0 produce a thumbnail.
	        if (ThumbColumnIndex > 0) {
		        string cellValue = itemData.CellString(ThumbColumnIndex);
		        if (ThumbColumnType == ItemDataType.Icon) {
			        listItem.Thumb.Icon = cellValue;
		        } else {
			        // FileLoader returns a path straight away, which may be one of the markers
			        // SetImage handles, and calls back once the file is available.
			        string thumbUrl = listItem.Thumb.Url = cellValue.GetHyperlink();
			        if (thumbUrl.HasValue()) {
				        string imagePath = FileLoader.RequestFilePath(thumbUrl
					        , (path, uri) => {
						        BgWorker?.Queue(() => {
							        if (Model == null || listItem?.Thumb == null)
								        return;

							        // The callback is dropped if the row's thumbnail URL no longer
							        // matches the loaded URI.
							        if (thumbUrl != uri)
								        return;

							        Context?.QueueOnUiThread(() => {
								        if (Page == null)
									        return;

								        listItem.Thumb.Icon = null;
								        SetImage(listItem.Thumb, path);
								        listItem.RequestLayout();

								        // The whole list is reloaded so the finished image is
								        // drawn.
								        Page.ItemsList.ReloadData(FilteredRows);
							        });
						        }, false);
					        }, false, false);

				        SetImage(listItem.Thumb, imagePath);
			        }
		        }
	        }


	        // Shrinks the right padding to make room for the forward icon.
	        if (InteractionEnabled) {
		        listItem.ThumbRight.Set(icon: SystemIcon.Forward.ToString());
		        listItem.Flex.Padding = new FlexSpacing(listItem.Flex.Padding.Left, listItem.Flex.Padding.Top, 2, listItem.Flex.Padding.Bottom);
	        }

	        listItem.ResolveExcludeds();
	        return listItem;
        }

        /// <summary>
        /// Clears all three image sources, then applies one: "FAILED" shows a not-found icon,
        /// "DOWNLOADING" shows a loading icon, a valid URL goes to Url, and any other value is kept
        /// as a local path.
        /// </summary>
        private void SetImage(VImage thumb, string path) {
            thumb.Path = path;
            thumb.Url = null;
            thumb.Icon = null;

            if (path == "FAILED") {
                thumb.Icon = SystemIcon.NotFound.ToString();
                thumb.Path = null;
                return;
            }

            if (path == "DOWNLOADING") {
                thumb.Icon = SystemIcon.Loading.ToString();
                thumb.Path = null;
                return;
            }

            if (path.IsValidUrl()) {
                thumb.Url = path;
                thumb.Path = null;
                return;
            }
        }

        /// <summary>
        /// Uses the colour rule on the bound column when one is set, with DefaultRowBg as its
        /// fallback.
        /// </summary>
        public string GetRowBackgroundColor(RowData item) {
			if (!RowLine.DSRowBgBind.HasValue)
				return DefaultRowBg;

			return DataSource.GetColourForRow(item, RowLine.DSRowBgBind.Value, DefaultRowBg);
        }
        
        /// <summary>
        /// Group header background, set in SetBindIndexes to the FilterBar colour or a theme
        /// colour.
        /// </summary>
        private string DefaultGroupBg { get; set; }
        /// <summary>
        /// Conditional colours for headers apply only when the group target is Background;
        /// GetGroupByStyle handles the Foreground case the same way.
        /// </summary>
        public string GetGroupByBackgroundColor(RowData item) {
	        if (FilterBar.GroupConditionalTarget != ScreenDesignStyleTarget.Background)
		        return DefaultGroupBg;

			return DataSource.GetColourForRow(item, GroupBy.Header, DefaultGroupBg);
        }

        public ScreenDesignFontStyle GetGroupByStyle(RowData item) {
	        if (FilterBar.GroupConditionalTarget != ScreenDesignStyleTarget.Foreground)
		        return GroupByStyle;

			return DataSource.GetStyleForRow(item, GroupBy.Header, GroupByStyle, _disableCondStyles);
        }

        /// <summary>
        /// Each token is set to null after unsubscribing, so calling this twice is harmless.
        /// </summary>
        private void UnSubscribeFromMessengerHub() {
	        if (_dsUpdateStartToken != null) {
		        AppConfig.MessengerHub.Unsubscribe<DSUpdateStartMessage>(_dsUpdateStartToken);
		        _dsUpdateStartToken = null;
	        }

	        if (_dsUpdateEndToken != null) {
		        AppConfig.MessengerHub.Unsubscribe<DSUpdateEndMessage>(_dsUpdateEndToken);
		        _dsUpdateEndToken = null;
	        }

	        if (_filtersToken != null) {
		        AppConfig.MessengerHub.Unsubscribe<FilterState>(_filtersToken);
		        _filtersToken = null;
	        }
        }

        /// <summary>
        /// Stops the search scheduler and message handlers before the base class disposes the rest,
        /// so no pending search or message reaches a disposed presenter.
        /// </summary>
        public override void Dispose() {
	        _filterScheduler?.Dispose();
	        _filterScheduler = null;

			UnSubscribeFromMessengerHub();

	        base.Dispose();
        }
	}
}
