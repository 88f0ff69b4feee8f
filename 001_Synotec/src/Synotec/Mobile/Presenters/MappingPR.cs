/*
 * Shows data-source rows as pins on a map screen, with a search box, a user filter list and a
 * tap-through interaction on a pin's popup. InitialiseModel resolves the screen design, downloads
 * the data source, reads saved filters and subscribes to update and filter messages. Load builds
 * the column list, loads filtered rows and calls UpdateMapUI, which rebuilds FilteredRows and the
 * map annotations together so a pin's Index is its row's position. FilterChoices runs on a
 * background scheduler and uses a ticket counter so a newer search abandons an older one. Reloads
 * are held back while the user is typing or has moved the map.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace Synotec.Mobile.Presenters
{
    /// <summary>
    /// Presenter for a MappingScreen on a MappingVPage; everything it shows comes from the first
    /// data source listed on the screen model.
    /// </summary>
    public class MappingPR : ScreenPresenterBase<MappingScreen, Pages.MappingVPage>
    {
        public static AppStrings T => AppStrings.Current;

        /// <summary>
        /// Placeholder inside FilterBar.SearchRegex that FilterChoices replaces with the escaped,
        /// lower-cased search text.
        /// </summary>
        const string REGEXSEARCHTERMPARAMETER = "{{this}}";
        /// <summary>
        /// Each messenger token is kept so UnSubscribeFromMessengerHub can remove its handler; null
        /// means no subscription is held.
        /// </summary>
        TinyMessenger.TinyMessageSubscriptionToken _dsUpdateStartToken;
        TinyMessenger.TinyMessageSubscriptionToken _dsUpdateEndToken;
        TinyMessenger.TinyMessageSubscriptionToken _filtersToken;
        /// <summary>
        /// Filters the user chose, read from the data source under this screen's id and written
        /// back after each change; replaced by FilterState messages and emptied by the clear
        /// button.
        /// </summary>
        List<RowFormula> _userFilters;
        /// <summary>
        /// Either a Target formula passed as the second start parameter or the filter bar's
        /// DefaultFilter; GetAllFilters adds it after the user filters unless OverrideDefaultFilter
        /// applies.
        /// </summary>
        RowFormula _defaultFilter;
        /// <summary>
        /// Row behind the pin most recently selected on the map; PopupTappedFn and
        /// PrepareInteraction read their values from it.
        /// </summary>
        RowData _lastSelected;
        bool _disableCondStyles;
        bool _showUserLocation;
        GeoMapType _mapType;
        string _mapTileSourceUrl;
        /// <summary>
        /// Set when the user types in or clears the search box and reset in OnResume; while true,
        /// background reloads are refused.
        /// </summary>
        bool IsUserInteracting { get; set; }
        string OverlayGeo { get; set; }
        MappingDesignControl PinControl { get; set; }
        object PreviousMapLocationData { get; set; }
        string _statusCode;
        public DataSource DataSource { get; set; }
        public bool IsLoaded { get; set; }
        public string StartAtKey { get; private set; }

        /* Bindings */
        public MappingDesignControl FilterBar { get; private set; }
        /// <summary>
        /// The code treats -1 (or any negative index) as unbound: the subtitle is skipped on -1 and
        /// the pin colour column only applies when at least 0.
        /// </summary>
        public int TitleColumnIndex { get; private set; }
        public int SubtitleColumnIndex { get; private set; }
        public int CoordColumnIndex { get; private set; }
        public int PinColorColumnIndex { get; private set; }
        public ScreenDesignFontStyle TitleStyle { get; private set; }
        public ScreenDesignFontStyle SubtitleStyle { get; private set; }
        public ScreenDesignFontStyle PinStyle { get; private set; }
        /// <summary>
        /// Rows that produced a pin, in annotation order; the map's SelectedIndex points into this
        /// list, and it is locked while UpdateMapUI rebuilds it.
        /// </summary>
        public List<RowData> FilteredRows { get; private set; }

        /* Search & Filter */
        public const int FILTER_DELAY_MS = 1000;
        /// <summary>
        /// Runs FilterChoices in the background after a delay; _filterTicket rises on every run so
        /// a run that sees a higher ticket stops early.
        /// </summary>
        BackgroundScheduler _filterScheduler;
        int _filterTicket;

        public MappingPR()
        {
            FilteredRows = new List<RowData>();
        }

        /// <summary>
        /// Joins the user filter header names with a leading ", " that Substring(2) removes;
        /// filters "Status" and "Region" give ", Status, Region" and so "Filter: Status, Region". A
        /// single filter with an empty header leaves only ", ", fails the length check and shows
        /// the autocomplete hint instead.
        /// </summary>
        string SearchHintFn(VTextBox v)
        {
            if (_userFilters.HasValues())
            {
                var filterName = string.Empty;
                foreach (var filter in _userFilters)
                {
                    filterName += ", " + filter.HeaderName;
                }
                if (filterName.Length > 2)
                {
                    return T.Filter + ": " + filterName.Substring(2);
                }
            }
            return T.AutoCompleteHint;
        }

        /// <summary>
        /// Does nothing without an interaction or a selected pin. A literal InteractValue wins;
        /// otherwise the value comes from the bound column, if that index is within the row's data;
        /// otherwise it stays empty.
        /// </summary>
        void PopupTappedFn()
        {
            if (PinControl.Interaction == null || PinControl.Interaction.InteractionType == InteractionType.None || _lastSelected == null)
            {
                return;
            }
            string interactionValue = string.Empty;
            if (PinControl.Interaction.InteractValue.HasValue())
            {
                interactionValue = PinControl.Interaction.InteractValue;
            }
            else if (PinControl.Interaction.InteractValueBind.HasValue && PinControl.Interaction.InteractValueBind.Value < _lastSelected.Data.Count)
            {
                interactionValue = _lastSelected.Data[PinControl.Interaction.InteractValueBind.Value];
            }
            int titleIndex = TitleColumnIndex >= 0 ? TitleColumnIndex : 1; //pin GUID is excluded from headers, set index to 1
            RunInteraction(PinControl.Interaction, interactionValue, _lastSelected.Data[titleIndex]);
        }

        void GeoJsonErrorFn(Exception e)
        {
            ShowCriticalError(string.Format(T.GeoJSONErrorMessage, e.Message), e);
        }

        /// <summary>
        /// Clears each token after unsubscribing, so repeated calls are harmless; it runs before
        /// new subscriptions are made and again on Dispose.
        /// </summary>
        void UnSubscribeFromMessengerHub()
        {
            if (_dsUpdateStartToken != null)
            {
                AppConfig.MessengerHub.Unsubscribe<DSUpdateStartMessage>(_dsUpdateStartToken);
                _dsUpdateStartToken = null;
            }
            if (_dsUpdateEndToken != null)
            {
                AppConfig.MessengerHub.Unsubscribe<DSUpdateEndMessage>(_dsUpdateEndToken);
                _dsUpdateEndToken = null;
            }
            if (_filtersToken != null)
            {
                AppConfig.MessengerHub.Unsubscribe<FilterState>(_filtersToken);
                _filtersToken = null;
            }
        }

        /// <summary>
        /// Returns the user filters first, then the default filter. The default filter is dropped
        /// only when user filters exist and OverrideDefaultFilter is true; with neither present the
        /// list is empty.
        /// </summary>
        List<RowFormula> GetAllFilters()
        {
            List<RowFormula> allFilters = new List<RowFormula>();
            if (_userFilters.HasValues())
            {
                allFilters.AddRange(_userFilters);
                if (FilterBar.OverrideDefaultFilter.HasValue)
                {
                    if (FilterBar.OverrideDefaultFilter.Value)
                    {
                        return allFilters;
                    }
                }
            }
            if (_defaultFilter != null)
            {
                allFilters.Add(_defaultFilter);
            }
            return allFilters;
        }

        /// <summary>
        /// Called in Load right after LoadRows, so the indexes are looked up against the rows just
        /// loaded. PinStyle is the base style for the conditional pin colour, green when the design
        /// gives no pin colour.
        /// </summary>
        void SetBindIndexes()
        {
            TitleColumnIndex = DataSource.GetColumnIndexIfInRange(PinControl.TitleBind);
            TitleStyle = PinControl.TitleStyle;
            SubtitleColumnIndex = DataSource.GetColumnIndexIfInRange(PinControl.SubtitleBind);
            SubtitleStyle = PinControl.SubtitleStyle;
            CoordColumnIndex = DataSource.GetColumnIndexIfInRange(PinControl.CoordBind);
            PinColorColumnIndex = DataSource.GetColumnIndexIfInRange(PinControl.PinColorBind);
            PinStyle = new ScreenDesignFontStyle
            {
                Color = PinControl.PinColor ?? "#00FF00"
            };
        }

        /// <summary>
        /// A custom map type with an invalid tile URL stops loading with a critical error. A failed
        /// overlay evaluation is flagged as critical but loading still goes on. The loaded columns
        /// are the screen's binds, the title column, the display-rule binds and, for a pin that
        /// opens a detail screen on the same data source, that screen's binds.
        /// </summary>
        void Load()
        {
            if (_mapType == GeoMapType.Custom && !GeoHelper.IsValidMapTileSourceUrl(_mapTileSourceUrl))
            {
                ShowCriticalError(AppStrings.Current.CustomTileMalformedUrl);
                HasCriticalError = true;
                IsLoaded = false;
                return;
            }

            try
            {
                Page.Map.OverlayGeo = MappingUtils.EvaluateOverlayGeo(OverlayGeo, (o) => FormulaUtils.EvalExpression(EvalContext, o, true));
            }
            catch (Exception err)
            {
                HasCriticalError = true;
                IsLoaded = false;
                ShowCriticalError(string.Format(T.GeoJSONErrorMessage, err.Message), err);
            }

            List<int> dataSourceBinds = Model.GetDSColumnBinds(DataSource.Headers);
            int titleIndex = PinControl.TitleBind.HasValue ? PinControl.TitleBind.Value : 1; //pin GUID is excluded from headers, set index to 1
            dataSourceBinds.AddIfNotExists(titleIndex);
            dataSourceBinds = DataSource.GetDisplayRuleBinds(dataSourceBinds);
            if (PinControl.Interaction != null && PinControl.Interaction.InteractionType == InteractionType.OpenScreen)
            {
                // Only a Detail screen bound to this same data source adds its binds, without
                // duplicates, so the loaded rows also hold the columns it uses.
                var detailScreen = Screen.GetLatest<DetailScreen>(PinControl.Interaction.GetOpenKey());
                if (detailScreen != null && detailScreen.ScreenType == ScreenType.Detail && detailScreen.GetBindingSourceId() == DataSource.Id)
                {
                    // Append extra filters
                    var extraFilters = detailScreen.GetDSColumnBinds(DataSource.Headers);
                    if (extraFilters != null)
                    {
                        foreach (var bind in extraFilters)
                        {
                            dataSourceBinds.AddIfNotExists(bind);
                        }
                    }
                }
            }

            try
            {
                // Database operations must be executed in the background
                DataSource.LoadRows(dataSourceBinds, true, GetAllFilters());
                // Indexes are set before IsLoaded and UpdateMapUI because CreateAnnotation reads
                // them for every row.
                SetBindIndexes();

                IsLoaded = true;
                UpdateMapUI(DataSource.Rows);
                SetBusy(false);
            }
            catch (Exception err)
            {
                HasCriticalError = true;
                IsLoaded = false;
                // A filter that the data source rejects is wiped both in memory and in storage, so
                // the next load is not stopped by the same saved filter.
                if (err is DataSourceFilterException)
                {
                    _userFilters?.Clear();
                    DataSource.WriteFilters(Model.Id, _userFilters ?? new List<RowFormula>());
                }
                ShowCriticalError(err.Message, err);
            }
        }

        VMapAnnotation CreateAnnotation(RowData row)
        {
            // Returns null, which keeps the row out of the map and FilteredRows, when there is no
            // coordinate or either latitude or longitude is exactly 0; a point on the equator is
            // therefore dropped.
            var coordinate = row.ToGeoPosition(CoordColumnIndex);
            if (coordinate == null || coordinate.Latitude == 0 || coordinate.Longitude == 0)
            {
                return null;
            }
            VMapAnnotation annotation = new VMapAnnotation
            {
                Latitude = coordinate.Latitude,
                Longitude = coordinate.Longitude,
                Icon = new VImage
                {
                    Icon = SystemIcon.Info.ToString(),
                    Size = 32,
                },
                BgColor = PinControl.PinColor,
                Selected = StartAtKey == row.Value()
            };

            var ds = DataSource; //keep intelisense happy
            annotation.Title.Text = row.CellString(TitleColumnIndex);
            annotation.Title.ApplyDesignStyle(ds.GetStyleForRow(row, TitleColumnIndex, TitleStyle, _disableCondStyles));
            if (SubtitleColumnIndex != -1)
            {
                annotation.Subtitle.Text = row.CellString(SubtitleColumnIndex);
                annotation.Subtitle.ApplyDesignStyle(ds.GetStyleForRow(row, SubtitleColumnIndex, SubtitleStyle, _disableCondStyles));
            }

            // A bound colour column replaces the design pin colour with the conditional style
            // result, which falls back to PinStyle's green base.
            if (PinColorColumnIndex >= 0)
            {
                var pinColor = ds.GetStyleForRow(row, PinColorColumnIndex, PinStyle, _disableCondStyles);
                annotation.BgColor = pinColor.Color;
            }
            return annotation;
        }

        /// <summary>
        /// Called from non-UI threads, It's safe to access sqlite from here.
        /// </summary>
        void UpdateMapUI(List<RowData> rows)
        {
            // Annotations are collected under the lock but added to the map after it is released,
            // so the map is only touched outside the lock.
            List<VMapAnnotation> annotations = new List<VMapAnnotation>();
            lock (FilteredRows)
            {
                FilteredRows.Clear();
                int rowCount = rows.Count;
                // Capacity is grown once to the input count, because at most every row becomes a
                // pin.
                if (FilteredRows.Capacity < rowCount)
                {
                    FilteredRows.Capacity = rowCount;
                }
                int annotationCount = 0;
                foreach (var row in rows)
                {
                    VMapAnnotation annotation = CreateAnnotation(row);
                    if (annotation != null)
                    {
                        FilteredRows.Add(row);
                        // Index counts only kept pins, so for rows A (no coordinate), B, C the
                        // pins get 0 and 1, matching FilteredRows [B, C].
                        annotation.Index = annotationCount++;
                        annotations.Add(annotation);
                    }
                }
            }
            Page.Map.Annotations.Clear();
            Page.Map.Annotations.AddRange(annotations);

            VMapAnnotation selected = null;
            // Zooms to the selected pin when a start key was given and matched a pin; otherwise
            // the region is fitted to all pins.
            if (StartAtKey != null)
            {
                selected = Page.Map.Annotations.FirstOrDefault(v => v.Selected);
            }
            if (selected != null)
            {
                Page.Map.Region = MappingUtils.CalculateRegion(selected);
            }
            else
            {
                Page.Map.Region = MappingUtils.CalculateRegion(Page.Map.Annotations);
            }
            // Cleared so that only the first draw after opening zooms to the start pin; later
            // reloads fit all pins.
            StartAtKey = null;
            Page.Map.UpdateUI(true);
        }

        void FilterChoices()
        {
            // Resetting this lets ReloadInternal accept reloads again after the user moved the
            // map.
            Page.Map.UserHasInteracted = false;
            // An empty search box shows every loaded row, with no ticket taken.
            if (!Page.SearchBox.Text.HasValue())
            {
                UpdateMapUI(DataSource.Rows);
                return;
            }
            //invalidate previous filter processes
            int ticket = ++_filterTicket;
            string seachText = Page.SearchBox.Text.ToLowerSafe();
            // Searches the title and subtitle columns; Distinct stops one column being checked
            // twice when both bind to it.
            var lookupIndexes = new List<int> { TitleColumnIndex, SubtitleColumnIndex };
            lookupIndexes = lookupIndexes.Distinct().ToList();
            // The search text is escaped before it is substituted into the configured pattern, so
            // characters the user types are matched literally.
            Regex seachRegex = !string.IsNullOrEmpty(FilterBar.SearchRegex) ? new Regex(FilterBar.SearchRegex.Replace(REGEXSEARCHTERMPARAMETER, Regex.Escape(seachText)),
                RegexOptions.IgnoreCase | RegexOptions.Compiled) : null;
            List<RowData> filteredChoices = new List<RowData>();
            foreach (var row in DataSource.Rows)
            {
                // A later call has raised the ticket, so this run's result would be stale and is
                // thrown away without touching the map.
                if (ticket < _filterTicket)
                {
                    //another filter has been requested
                    return;
                }
                var coordinate = row.ToGeoPosition(CoordColumnIndex);
                // Uses the same coordinate test as CreateAnnotation, so only rows that could show
                // as pins are kept.
                if (coordinate == null || coordinate.Latitude == 0 || coordinate.Longitude == 0)
                {
                    //cannot filter row without valid Pin coordinate
                    continue;
                }
                bool matches = false;
                if (seachRegex != null)
                {
                    matches = row.MatchesRegex(seachRegex, lookupIndexes);
                }
                else
                {
                    matches = row.MatchesText(seachText, lookupIndexes);
                }
                if (matches)
                {
                    filteredChoices.Add(row);
                }
            }
            UpdateMapUI(filteredChoices);
        }

        /// <summary>
        /// parameters[0] must be the screen id as a Guid; an optional string in parameters[1] is
        /// either a Target formula, which becomes the default filter, or the key of the pin to
        /// select. If the data source download fails, the error is shown and no messages are
        /// subscribed.
        /// </summary>
        protected override void InitialiseModel(object[] parameters)
        {
            base.InitialiseModel(parameters);
            _filterScheduler = BgWorker.GetScheduler(FilterChoices);
            IsUserInteracting = false;
            Model = Screen.Get<MappingScreen>((Guid)parameters[0]);
            FilterBar = Model.Layout.GetFilterBar();
            PinControl = Model.Layout.GetPin();
            // The overlay is taken from the first layout control only.
            OverlayGeo = Model.Layout.Controls.FirstOrDefault().OverlayGeo;
            _disableCondStyles = this.PinControl.DisableCondStyles.IsTrue();
            var theme = GetNavBarDesign() as MappingDesignControl;
            if (theme != null)
            {
                _showUserLocation = theme.ShowUser.IsTrue();
                _mapType = theme.MapType;
                // The screen's tile URL falls back to the app-wide maps URL; single quotes are
                // stripped, and any map type other than Custom ends with an empty URL.
                _mapTileSourceUrl = theme.MapTileSourceUrl.HasValue() ? theme.MapTileSourceUrl : AppConfig.Provider.GlobalAppMapsUrl;
                _mapTileSourceUrl = _mapType == GeoMapType.Custom && _mapTileSourceUrl.HasValue() ? _mapTileSourceUrl.Replace("'", string.Empty) : string.Empty;
            }

            DataSource datasource = null;
            try
            {
                datasource = TransferScheduler.CheckAndDownloadDataSource(Model.DataSourceIds[0]);
                DataSource = datasource;
                _userFilters = datasource.ReadFilters(Model.Id);
            }
            catch (Exception err)
            {
                AppConfig.Logger.Error(err);
                ShowCriticalError(err.Message);
                return;
            }

            if (parameters.Length > 1 && parameters[1] != null)
            {
                string startAtKey = parameters[1] as string;
                if (FormulaUtils.RegexTarget.IsMatch(startAtKey))
                {
                    _defaultFilter = new RowFormula(startAtKey, FormulaPlaceholderType.Target, null);
                }
                else
                {
                    StartAtKey = startAtKey;
                }
            }
            // The filter bar's DefaultFilter applies only when no Target formula was passed in.
            if (_defaultFilter == null && !string.IsNullOrEmpty(FilterBar.DefaultFilter))
            {
                _defaultFilter = new RowFormula(FilterBar.DefaultFilter,
                    FormulaPlaceholderType.This, DataSource.Headers);
            }

            // Removing old handlers first keeps a second initialise from leaving duplicate
            // handlers behind.
            UnSubscribeFromMessengerHub();
            // Every handler ignores messages for other data sources.
            _dsUpdateStartToken = AppConfig.MessengerHub.Subscribe<DSUpdateStartMessage>((m) =>
            {
                if (m.DataSourceId != DataSource.Id)
                {
                    return;
                }
                SetBusy(true, T.Loading);
            });
            _dsUpdateEndToken = AppConfig.MessengerHub.Subscribe<DSUpdateEndMessage>((m) =>
            {
                if (m.DataSourceId != DataSource.Id)
                {
                    return;
                }
                // An update error is shown as an alert; rows are reloaded only when the data
                // actually changed, and the busy state is cleared either way.
                if (!string.IsNullOrWhiteSpace(m.ErrorMessage))
                {
                    ShowAlert(T.DataSourceUpdateError.FormatWith(m.ErrorMessage));
                }
                if (m.DataSourceChanged)
                {
                    try
                    {
                        Load();
                    }
                    catch (Exception err)
                    {
                        AppConfig.Logger.Error(err);
                    }
                }
                SetBusy(false);
            });
            _filtersToken = AppConfig.MessengerHub.Subscribe<FilterState>((m) =>
            {
                if (m.DataSourceId != DataSource.Id)
                {
                    return;
                }

                // The new filters are saved only after Load returns without throwing; if Load
                // reports its own failure, IsLoaded stays false and the busy indicator remains on.
                _userFilters = m.Filters;
                try
                {
                    Load();
                    DataSource.WriteFilters(Model.Id, _userFilters);
                }
                catch (Exception err)
                {
                    AppConfig.Logger.Error(err);
                }
                SetBusy(!IsLoaded, T.Loading);
            });
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            var page = Page;
            // Typing schedules a background filter run FILTER_DELAY_MS later and marks the user as
            // interacting, which holds back background reloads.
            page.SearchBox.Set(placeholderFn: SearchHintFn, textChanged: (_) =>
            {
                //user is filtering
                _filterScheduler.Schedule(FILTER_DELAY_MS);
                IsUserInteracting = true;
                Page.SearchContainer.UpdateUI();
            });
            // Shown only when the filter bar allows filtering; it opens the filter view for this
            // data source with the current user filters.
            page.FilterBtn.Set(icon: SystemIcon.Filter.ToString(), iconSize: 32, visibleFn: (v) => FilterBar != null && FilterBar.AllowFilter.IsTrue(),
                tapped: () =>
                {
                    AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Filter, DataSource.Id, new FilterState
                    {
                        Filters = _userFilters
                    }));
                });
            // Shown when there is search text, or when filtering is allowed and user filters
            // exist; clearing filters reloads rows from storage before the emptied list is saved.
            page.ClearBtn.Set(visibleFn: (v) => FilterBar != null && (Page.SearchBox.Text.HasValue() || (FilterBar.AllowFilter.IsTrue() && _userFilters.HasValues())),
                tapped: () =>
                {
                    Page.SearchBox.Text = string.Empty;
                    if (FilterBar.AllowFilter.IsTrue() && _userFilters.HasValues())
                    {
                        _userFilters.Clear();
                        Load();
                        DataSource?.WriteFilters(Model.Id, _userFilters ?? new List<RowFormula>());
                    }
                    _filterScheduler.Schedule(FILTER_DELAY_MS);
                    IsUserInteracting = true;
                    Page.SearchContainer.UpdateUI();
                });
            // Cluster colour defaults to red when there is no pin control or cluster colour.
            page.Map.Set(new VLayout<VMapAnnotation>(), pinColor: PinControl?.ClusterColor ?? "#FF0000",
                showUserLocation: _showUserLocation, mapType: _mapType, mapTileSourceUrl: _mapTileSourceUrl,
                onIndexChanged: (v) =>
                {
                    //this is the FILTERED index
                    int index = v.SelectedIndex;
                    // The selected index is checked against FilteredRows, so an out-of-range index
                    // keeps the last selection.
                    if (index > -1 && FilteredRows.Count > index)
                    {
                        _lastSelected = FilteredRows[index];
                    }
                },
                popupTapAction: (v) => PopupTappedFn(), geoJsonErrorAction: (e) => GeoJsonErrorFn(e), usePopupText: true);
            // The user location is seeded from the last known position only when its latitude is
            // not 0.
            if (_showUserLocation && AppConfig.Geo.LastPosition != null
                && AppConfig.Geo.LastPosition.Latitude != 0)
            {
                Page.Map.UserLocation.Latitude = AppConfig.Geo.LastPosition.Latitude;
                Page.Map.UserLocation.Longitude = AppConfig.Geo.LastPosition.Longitude;
            }
        }

        /// <summary>
        /// Returns null until InitialiseModel has set Model; InitialiseModel only asks for it after
        /// that.
        /// </summary>
        protected override ScreenDesignControlBase GetNavBarDesign()
        {
            if (Model == null)
            {
                return null;
            }
            else
            {
                return Model.Layout.GetTitleBar();
            }
        }

        /// <summary>
        /// Replaces row placeholders in the value with fields of the selected pin's row, then
        /// returns a new interaction carrying only the type, target screen and substituted value.
        /// </summary>
        protected override ScreenDesignInteraction PrepareInteraction(ScreenDesignInteraction interaction, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                bool opensNewScreenWithFormula = ScreenDesignUtils.OpensScreenWithFormulaParameter(interaction);
                value = Synotec.Common.Utils.FormulaUtils.ReplaceWithRowValues(value, _lastSelected, DataSource.Headers, FormulaPlaceholderType.This, opensNewScreenWithFormula);
            }
            return new ScreenDesignInteraction
            {
                InteractionType = interaction.InteractionType,
                InteractScreen = interaction.InteractScreen,
                InteractValue = value
            };
        }

        /// <summary>
        /// Parsed as (IsUserInteracting &amp;&amp; callerIsBackground) || UserHasInteracted: a
        /// background reload is refused while the user types, and any reload is refused after the
        /// map was moved.
        /// </summary>
        protected override bool ReloadInternal(bool callerIsBackground, bool force)
        {
            if (!base.ReloadInternal(callerIsBackground, force))
            {
                return false;
            }
            if (IsUserInteracting && callerIsBackground || Page.Map.UserHasInteracted)
            {
                return false;
            }
            SetBusy(true, T.Loading);
            Load();
            return true;
        }

        /// <summary>
        /// IsReady is only set back to true at the end; a critical error returns early and leaves
        /// the screen not ready. An unloaded screen gets a forced reload; a loaded one just clears
        /// busy.
        /// </summary>
        public override void OnResume()
        {
            this.IsReady = false;
            if (this.HasCriticalError)
            {
                return;
            }
            base.OnResume();
            IsUserInteracting = false;
            if (!IsLoaded)
            {
                Reload(false, true);
            }
            else
            {
                SetBusy(false);
            }
            Page.UpdateUI();
            IsReady = true;
        }

        /// <summary>
        /// The scheduler is disposed and set to null before unsubscribing.
        /// </summary>
        public override void Dispose()
        {
            this._filterScheduler?.Dispose();
            _filterScheduler = null;
            UnSubscribeFromMessengerHub();
            base.Dispose();
        }
    }
}
