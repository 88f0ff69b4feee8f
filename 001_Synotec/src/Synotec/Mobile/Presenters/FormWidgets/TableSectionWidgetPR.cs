/*
 * Presents a form table as a grid of labels with an optional search box, paging controls and an
 * add-row button. Rows pass through three lists: FetchInternalRows loads SourceRows from the
 * parent form, ApplySearch filters them into SearchedRows by plain text or by a regex built from
 * the 'acregex' attribute, and ApplyPaging slices one page into PagedRows before UpdateTableUI
 * rebuilds the labels and column widths. The current page and search text are written to
 * 'CurrentPage' and 'Search' attributes on the model's tree element, and Initialise reads them
 * back when paging is on, so the table reopens where it was left. Tapping a cell either opens an
 * input dialog that writes into the row's tree element and reloads the rows, or passes a TableInfo
 * to the parent to open the full row editor.
 */
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Instance;
using NRosa.Form.Api;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    /// <summary>
    /// The add-row and search handlers wired in InitialiseView use _info and
    /// _searchFilterScheduler, which Initialise assigns, so Initialise must have run before those
    /// handlers fire.
    /// </summary>
    public class TableSectionWidgetPR : FormWidgetPresenter<TableSectionVWidget>
    {
        #region Constants

        /// <summary>
        /// Delay in milliseconds between processing search filter text.
        /// </summary>
        private const int SEARCH_FILTER_DELAY_MS = 500;

        /// <summary>
        /// Tag in the regex that will be replaced by the filter text.
        /// </summary>
        private const string REGEXSEARCHTERMPARAMETER = "{{this}}";

        /// <summary>
        /// Page size used until an 'acthreshold' attribute sets another; RefreshHeaders also reuses
        /// this value, 10, as its side spacing.
        /// </summary>
        private const int DEFAULT_PAGE_SIZE = 10;

        /// <summary>
        /// The maximum width of a column when calculating the width of the column to fit its contents
        /// </summary>
        private const float MAX_COLUMN_WIDTH = 400;

        /// <summary>
        /// The maximum number of columns allowed in tables of any kind
        /// </summary>
        private const int MAX_COLUMNS = 50;

        #endregion

        #region Properties

        /// <summary>
        /// Navigation details passed to Parent.JumpToTable. UpdateTableUI rebuilds it after each
        /// refresh so its counts match the rows last shown, and RowIdx is set just before each
        /// jump, with -1 from the add-row button.
        /// </summary>
        private TableInfo _info;
        /// <summary>
        /// Runs ApplySearch on the parent's background worker after a delay; null until Initialise
        /// and again after Dispose.
        /// </summary>
        private BackgroundScheduler? _searchFilterScheduler;

        /// <summary>
        /// Set only when the 'acthreshold' attribute is present; otherwise PagedRows is the whole
        /// searched set and the paging controls stay hidden.
        /// </summary>
        private bool PagingEnabled { get; set; }

        /// <summary>
        /// Read on each access. When false, tapping a cell opens the full row editor instead of the
        /// input dialog, and rows whose cells are all empty are hidden.
        /// </summary>
        private bool EnableInlineEdit => Model?.FormElement?.GetAttributeValueBool("enableInlineEdit") ?? false;

        /// <summary>
        /// Search is shown unless 'showTableSearch' converts to false; when the conversion gives
        /// null the default is true.
        /// </summary>
        private bool ShowSearch => Model?.FormElement?.GetAttributeValue("showTableSearch").ToBoolOrNull() ?? true;

        /// <summary>
        /// Contains the complete set of rows from the table object.
        /// </summary>
        private List<TableRow> SourceRows { get; set; } = new List<TableRow>();

        /// <summary>
        /// Contains the set of rows after the search filter has been applied to the full set.
        /// </summary>
        private List<TableRow> SearchedRows { get; set; } = new List<TableRow>();

        /// <summary>
        /// Contains the set of rows after paging has been applied.<br/>
        /// This is what will be displayed.
        /// </summary>
        private List<TableRow> PagedRows { get; set; } = new List<TableRow>();

        private int _currentPage = 0;
        private int CurrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                // Every assignment is clamped into FirstPage..LastPage, so a stale stored page or
                // the int.MaxValue set by the add-row button lands on the last existing page; with
                // 25 rows of 10, setting 7 gives 2.
                _currentPage = Math.Clamp(value, FirstPage, LastPage);
            }
        }

        /// <summary>
        /// Zero-based index of the last page, which is ceiling(TotalRows / PageSize) - 1 with at
        /// least one page. For 25 rows of 10: remainder 5, (25 + 10 - 5) / 10 = 3, minus 1 gives 2,
        /// shown as '3 of 3'. For 20 rows: 20 / 10 - 1 = 1. Fewer rows than one page gives 0.
        /// </summary>
        private int LastPage
        {
            get
            {
                if (TotalRows < PageSize)
                {
                    return FirstPage;
                }
                int remainder = TotalRows % PageSize;
                return (remainder == 0 ? TotalRows / PageSize : (TotalRows + PageSize - (remainder)) / PageSize) - (TotalRows != 0 ? 1 : 0);
            }
        }

        /// <summary>
        /// The number of rows shown on each page.
        /// </summary>
        public int PageSize { get; private set; } = DEFAULT_PAGE_SIZE;

        /// <summary>
        /// Indexes of the columns that are searched.
        /// </summary>
        private List<int> SearchColumns { get; set; } = new List<int>();

        /// <summary>
        /// Use when displaying the search text and in the recall of the current state.
        /// </summary>
        private string? _lastSearch = string.Empty;
        /// <summary>
        /// Search text restored from the 'Search' attribute in Initialise. InitialiseView shows it
        /// as the first box text, and ApplySearch uses it once when the box is empty and then sets
        /// it to null.
        /// </summary>
        private string? _rememberedSearch = string.Empty;
        private string _search = string.Empty;
        /// <summary>
        /// Page to restore on the next paging reset. ApplyPaging uses it once and sets it to null,
        /// so later resets start at FirstPage. It is also null when the stored 'CurrentPage' is not
        /// an integer.
        /// </summary>
        private int? _rememberedPage = 0;
        #endregion

        #region Initialization

        public TableSectionWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            // The remembered search takes priority over the current one for the first text, and
            // the box shows nothing while hidden. Each text change stores the lower-cased search
            // and schedules ApplySearch SEARCH_FILTER_DELAY_MS later instead of filtering on every
            // keystroke.
            VView.SearchBox.Set(SearchBoxVisible ? _rememberedSearch ?? Search : string.Empty,
                placeholder: Model.PlaceholderText.HasValue() ? Model.PlaceholderText : VirtualUI.T.Search,
                textChanged: (string text) =>
                    {
                        Search = text;
                        _searchFilterScheduler.Schedule(SEARCH_FILTER_DELAY_MS);
                    },
                visibleFn: (VVisualElement o) => SearchBoxVisible,
                cornerRadiusFn: (VVisualElement _) => ControlRadius(topLeft: false, topRight: false)
            );

            // Prevents double taps. The button is disabled while the jump is queued on the
            // background worker and re-enabled in the finally block even if the jump throws.
            bool addRowEnabled = true;
            // The button stretches across the table when it has text and is centred when it has
            // none.
            VView.RowAddBtn.Flex.AlignSelfFn = () => VView.RowAddBtn.Text.HasValue() ? FlexAlign.Stretch : FlexAlign.Center;
            VView.RowAddBtn.Set(
                visibleFn: (VVisualElement o) => AddRowButtonVisible,
                enabledFn: (VControl o) => AddRowButtonVisible && addRowEnabled,
                tapped: () =>
                {
                    addRowEnabled = false;
                    VView.RowAddBtn.UpdateUI();
                    Parent.BgWorker.Queue(() =>
                    {
                        try
                        {
                            _info.RowIdx = -1;
                            // int.MaxValue is stored as the page so that when the table is shown
                            // again, the clamping CurrentPage setter moves it to the last page.
                            Model.mTreeElement.SetAttribute(null, "CurrentPage", int.MaxValue.ToString());
                            Parent.JumpToTable(_info, TransitionAnimation.Right);
                        }
                        finally
                        {
                            addRowEnabled = true;
                        }
                    });
                },
                icon: Model.Question.FromJsonAttribute<ScreenDesignButton>("btn0")?.Icon
                );

            // Paging controls appear only when paging is on and there is more than one page.
            VView.PagingControls.Set(visibleFn: (VVisualElement o) => PagingEnabled && LastPage > 0,
                forceDisableScrollbar: false
                );
            // Each paging handler returns early at its boundary, changes CurrentPage, refreshes
            // the controls and re-slices with ApplyPaging without reset, so the chosen page is
            // kept and written to the tree element.
            VView.PagingControls.PageFirst.Set(enabledFn: (VControl o) => CurrentPage > FirstPage,
                tapped: () =>
                {
                    if (CurrentPage == FirstPage)
                    {
                        return;
                    }
                    CurrentPage = FirstPage;
                    VView.PagingControls.UpdateUI();
                    ApplyPaging();
                }
                );
            VView.PagingControls.PagePrevious.Set(enabledFn: (VControl o) => CurrentPage > FirstPage,
                tapped: () =>
                {
                    if (CurrentPage == FirstPage)
                    {
                        return;
                    }
                    CurrentPage--;
                    VView.PagingControls.UpdateUI();
                    ApplyPaging();
                }
                );
            // Pages are zero-based internally, so page 0 with last page 2 reads '1 of 3'.
            VView.PagingControls.PageLabel.Set(textFn: (VTextControl o) => $"{CurrentPage + 1} of {LastPage + 1}");
            VView.PagingControls.PageNext.Set(enabledFn: (VControl o) => CurrentPage < LastPage,
                tapped: () =>
                {
                    if (CurrentPage == LastPage)
                    {
                        return;
                    }
                    CurrentPage++;
                    VView.PagingControls.UpdateUI();
                    ApplyPaging();
                }
                );
            VView.PagingControls.PageLast.Set(enabledFn: (VControl o) => CurrentPage < LastPage,
                tapped: () =>
                {
                    if (CurrentPage == LastPage)
                    {
                        return;
                    }
                    CurrentPage = LastPage;
                    VView.PagingControls.UpdateUI();
                    ApplyPaging();
                }
                );
        }

        #endregion

        #region Form PR Implementation

        public override void Initialise()
        {
            base.Initialise();

            // -1 means there is no 'acthreshold' attribute. Any other value turns paging on and
            // restores the page and search saved on the tree element by earlier ApplyPaging and
            // ApplySearch calls.
            int pageSize = Model.FormElement.GetAttributeValueInt("acthreshold", -1);
            if (pageSize != -1)
            {
                PageSize = pageSize;
                PagingEnabled = true;
                _rememberedPage = int.TryParse(Model.mTreeElement.GetAttributeValue(null, "CurrentPage"), out int num) ? num : (int?)null;
                _rememberedSearch = Model.mTreeElement.GetAttributeValue(null, "Search") ?? string.Empty;
            }
            SearchRegexPattern = Model.FormElement.GetAttributeValue("acregex");
            // All 50 possible column indexes are searched, so a match in any displayed cell keeps
            // the row.
            SearchColumns = Enumerable.Range(0, MAX_COLUMNS).ToList();

            var design = Model.Question.FromJsonAttribute<ScreenDesignButton>("btn0");
            if (design != null)
            {
                ScreenDesignUtils.ApplyDesign(VView.RowAddBtn, design, Size.Small);
            }

            // The search box handler triggers this scheduler, so filtering runs on the background
            // worker rather than in the text callback.
            _searchFilterScheduler = Parent.BgWorker.GetScheduler(() => ApplySearch());

            // Headers must exist before rows load, because UpdateTableUI copies each header's
            // padding and CalculateColumnSizes pairs headers and cells by column index.
            RefreshHeaders();
            FetchInternalRows();

            _info = new TableInfo
            {
                Widget = Model.FormIndex,
                TableStart = Model.TableIndex,
                TableTitle = Model.QuestionText,
                RowCount = VView.Rows.Count,
                TotalRowCount = TotalRows,
                PageSize = PagingEnabled ? PageSize : -1,
            };
        }

        /// <summary>
        /// Values live in the row tree elements, not in this widget, so GetAnswer returns null and
        /// ClearAnswer does nothing.
        /// </summary>
        public override IAnswerData? GetAnswer()
        {
            return null;
        }

        public override void ClearAnswer()
        {
        }

        /// <summary>
        /// On a filter change the rows are reloaded and the search is cleared, which also resets
        /// paging to the remembered or first page.
        /// </summary>
        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);
            if (changeFlag == FormElementStateChange.Filter)
            {
                FetchInternalRows(resetSearch: true);
            }
        }

        /// <summary>
        /// A column is displayed only when its question lacks a 'noDisplay' attribute, has control
        /// type 1, 2 or 3, and has an appearance that is null or mentions neither 'action' nor
        /// 'datasource'.
        /// </summary>
        public static bool IsDisplayColumn(NRosa.Core.Model.QuestionDef q)
        {
            if (q == null || q.Attributes.ContainsKey("noDisplay"))
            {
                return false;
            }
            if (q.ControlType is 1 or 2 or 3)
            {
                return q.AppearanceAttr == null || !(q.AppearanceAttr.Contains("action") || q.AppearanceAttr.Contains("datasource"));
            }
            return false;
        }

        protected override WidgetDisplayType DisplayType => WidgetDisplayType.Horizontal;
        protected override bool DisplaySmall => !VirtualUI.D.IsTablet;

        private void RefreshHeaders()
        {
            // Headers are rebuilt from scratch, so calling this again does not duplicate columns.
            VView.Headers.Clear();
            // Column questions are the children of the first child of the table's group
            // definition.
            var headerElements = ((GroupDef)Parent.FormController.FormDef.GetChild(Model.TableIndex)).Children.First().Children;
            int numCols = 0;
            int headerSpacingBot = 5;
            // The two spacings set every header's padding, and UpdateTableUI copies that padding
            // to the cells of each column.
            int headerSpacingSides = DEFAULT_PAGE_SIZE;

            foreach (FormElementBase fe in headerElements)
            {
                if (!(fe is QuestionDef qdef) || !IsDisplayColumn(qdef))
                {
                    continue;
                }

                // numCols counts only displayable columns and is incremented before the check, so
                // the 51st displayable column ends the loop and at most 50 headers are built.
                if (++numCols > MAX_COLUMNS)
                {
                    break;
                }

                // Data keeps the last name of the bind reference, which ShowEditRowDialog matches
                // against tree element names. MaxWidthFn is max(min(F, 400), F / header count),
                // with F the scroller's Frame[2]: F = 1200 with 4 headers gives max(400, 300) =
                // 400, and with 2 headers max(400, 600) = 600, so an even split above 400
                // overrides the cap.
                VLabel headerControl = new VLabel
                {
                    Flex =
                    {
                        Grow = 1,
                        Padding = FlexExtensions.LeftRight(headerSpacingBot, headerSpacingSides),
                        MaxWidthFn = () => Math.Max(Math.Min(VView.TableScroller.Flex.Frame[2], MAX_COLUMN_WIDTH), VView.TableScroller.Flex.Frame[2] / VView.Headers.Count),
                    },
                    Text = GetHeaderText(qdef) ?? string.Empty,
                    Data = qdef.Bind.TreeRef.GetNameLast(),
                    BgColor = qdef.BgColor,
                    MaxLines = 1,
                };
                ScreenDesignUtils.ApplyDesignStyle(headerControl, qdef.LabelStyle, TextSize, 1);
                VView.Headers.Add(headerControl);
            }

            if (VView.Headers.Any())
            {
                // The first and last headers get their own padding, using 10 in place of one of
                // the 5 values, so the outer columns are spaced differently from the inner ones.
                VView.Headers.First().Flex.Padding = new FlexSpacing(10, headerSpacingSides, headerSpacingBot, headerSpacingSides);
                VView.Headers.Last().Flex.Padding = new FlexSpacing(headerSpacingBot, headerSpacingSides, 10, headerSpacingSides);
            }

            CalculateColumnSizes();
        }

        /// <summary>
        /// Gives each column one width: the largest of its header's measured width, any explicit
        /// header width, 6, and the measured width of its cell in every current row. A header of 80
        /// with cells of 60 and 120 makes the whole column 120. That width is written to the header
        /// and to the matching cell of each row so headers and cells line up.
        /// </summary>
        private void CalculateColumnSizes()
        {
            List<float> colWidths = new List<float>();
            foreach (var header in VView.Headers)
            {
                float w = 0f;
                float h = 0f;
                header.SelfSize.Invoke(ref w, ref h);
                // An explicit Flex.Width larger than the measured text wins, and no column is
                // narrower than 6.
                colWidths.Add(Math.Max(Math.Max(w, header.Flex.Width.IsSet() ? header.Flex.Width : 0), 6));
            }

            if (VView.Rows.Count > 0)
            {
                for (int i = 0; i < colWidths.Count; i++)
                {
                    foreach (var row in VView.Rows)
                    {
                        float w = 0f;
                        float h = 0f;
                        row.Children[i].SelfSize.Invoke(ref w, ref h);
                        if (w > colWidths[i])
                        {
                            colWidths[i] = w;
                        }
                    }
                }
            }

            for (int i = 0; i < colWidths.Count; i++)
            {
                VView.Headers[i].Flex.Width = colWidths[i];
                foreach (var row in VView.Rows)
                {
                    row.Children[i].Flex.Width = colWidths[i];
                }
            }
        }

        /// <summary>
        /// Replaces SourceRows with fresh data, passing MAX_COLUMNS to the parent, and tags each
        /// row with its position as RepeatIndex, which ShowEditRowDialog matches against tree
        /// element multiplicity. The search, paging and UI steps then run again on the new rows.
        /// </summary>
        private void FetchInternalRows(bool resetSearch = false)
        {
            // Load full row set from datasource
            SourceRows = Parent.GetRowsForTable(Model.TableIndex, MAX_COLUMNS).Select((r, i) => new TableRow { DisplayRow = new RowData { Data = r }, RepeatIndex = i }).ToList();

            // Apply current searches to set of displayed rows
            ApplySearch(resetSearch);
        }

        /// <summary>
        /// Apply search filter on whole dataset, storing results.<br/>
        /// This happens at the time the search button is pressed or the filter text is changed.
        /// </summary>
        private void ApplySearch(bool reset = false)
        {
            // With no source rows or search turned off, filtering is skipped, every row is kept
            // and paging still resets.
            if (!SearchBoxVisible)
            {
                SearchedRows = SourceRows;
                ApplyPaging(reset: true);
                return;
            }

            // Skips refiltering when the same non-empty search was already applied. An empty
            // search always refilters, so a reload with an empty box still picks up new rows.
            if (!reset && Search.FastEqualsIgnoreCase(LastSearch) && LastSearch.HasValue())
            {
                return;
            }

            // A reset clears both the live and the applied search and drops any remembered search,
            // so the next step cannot restore it.
            if (reset)
            {
                LastSearch = Search = string.Empty;
                _rememberedSearch = null;
            }
            // An empty box falls back once to the search saved on the tree element. The remembered
            // value is then dropped, so clearing the box later really removes the filter.
            if (!Search.HasValue())
            {
                Search = LastSearch = _rememberedSearch ?? string.Empty;
                SearchedRows = SourceRows;
                _rememberedSearch = null;
            }

            LastSearch = Search;

            // {{this}} in the 'acregex' pattern is replaced by the escaped search text, so the
            // input is matched literally. With pattern '^{{this}}' and search 'a.b', the regex is
            // '^a\.b', matched case-insensitively against the searched columns.
            if (SearchRegexPattern.HasValue())
            {
                var regex = new Regex(SearchRegexPattern.Replace(REGEXSEARCHTERMPARAMETER, Regex.Escape(Search ?? string.Empty)), RegexOptions.IgnoreCase | RegexOptions.Compiled);
                SearchedRows = SourceRows.Where(r => r.DisplayRow.MatchesRegex(regex, SearchColumns)).ToList();
            }
            else
            {
                // Without a pattern, rows are matched by plain text on the searched columns, using
                // the already lower-cased Search.
                SearchedRows = SourceRows.Where(r => r.DisplayRow.MatchesText(Search, SearchColumns)).ToList();
            }

            // An empty search writes null, so a later Initialise restores an empty string through
            // its ?? fallback.
            Model.mTreeElement.SetAttribute(null, "Search", Search.HasValue() ? Search : (string?)null);
            // Filtering changes the row count, so paging resets to the remembered page or the
            // first page.
            ApplyPaging(reset: true);
        }

        /// <summary>
        /// With reset, CurrentPage is restored from _rememberedPage or FirstPage and clamped to the
        /// new LastPage. A page is PageSize rows starting at PagingRowOffset, so PageSize 10 on
        /// page 2 takes rows 20 to 29. Each call writes the page to 'CurrentPage' so reopening the
        /// table returns to it.
        /// </summary>
        private void ApplyPaging(bool reset = false)
        {
            if (reset)
            {
                CurrentPage = _rememberedPage ?? FirstPage;
            }

            PagedRows = PagingEnabled ? SearchedRows.Skip(PagingRowOffset).Take(PageSize).ToList() : SearchedRows;
            // The remembered page applies to a single reset only.
            _rememberedPage = null;
            Model.mTreeElement.SetAttribute(null, "CurrentPage", CurrentPage.ToString());
            UpdateTableUI();
        }

        /// <summary>
        /// Reset the table and update datasource of controls from the list of rows after search filter and paging has been applied.
        /// </summary>
        private void UpdateTableUI()
        {
            // isFirstRow is captured by both lambdas and cleared when the first cell is created,
            // so only the leading row that yields at least one cell counts as first.
            bool isFirstRow = true;
            VView.Rows.Clear();
            VView.Rows.AddRange(PagedRows.Select((vRow, rowIdx) =>
            {
                var newRow = new VLayout<VLabel>();
                bool allEmpty = vRow.DisplayRow.Data.All(string.IsNullOrEmpty);
                // An all-empty row is hidden when it is the first row or when inline editing is
                // off. With inline edit on, later empty rows stay visible so they can be tapped
                // and filled. A row with no values counts as all empty.
                bool hideRow = isFirstRow && allEmpty || allEmpty && !EnableInlineEdit;

                newRow.AddRange(vRow.DisplayRow.Data.Take(MAX_COLUMNS).Select((columnData, colIdx) =>
                {
                    // Cells copy the padding of their column's header. Height is 44 on Android
                    // tablets and 40 elsewhere, and text wraps to at most 3 lines.
                    var label = new VLabel
                    {
                        Flex =
                        {
                            Grow = 1,
                            Height = VirtualUI.D.IsTablet && VirtualUI.D.OS == DeviceOS.Android ? 44 : 40,
                            Padding = VView.Headers[colIdx].Flex.Padding,
                            MaxWidthFn = () => Math.Max(Math.Min(VView.TableScroller.Flex.Frame[2], MAX_COLUMN_WIDTH), VView.TableScroller.Flex.Frame[2] / VView.Headers.Count)
                        },
                        Text = columnData ?? string.Empty,
                        MaxLines = 3,
                        FontColor = VirtualUI.S.Color_TextDark,
                        FontSize = TextSize,
                        VisibleFn = (VVisualElement v) => !hideRow
                    };
                    isFirstRow = false;
                    // The tap passes the row's RepeatIndex rather than its position on the page,
                    // so the right tree element is found on any page and after filtering.
                    label.Tapped = () => ShowEditRowDialog(label, vRow.RepeatIndex, colIdx, VView.Headers?[colIdx].Text);
                    return label;
                }));
                return newRow;
            }));

            // Widths are recomputed after the rows change, since cell contents can widen a column.
            CalculateColumnSizes();

            // Rebuilt so RowCount is the number of rows on the current page and TotalRowCount the
            // number left after filtering. PageSize is -1 without paging.
            _info = new TableInfo
            {
                Widget = Model.FormIndex,
                TableStart = Model.TableIndex,
                TableTitle = Model.QuestionText,
                RowCount = VView.Rows.Count,
                TotalRowCount = TotalRows,
                PageSize = PagingEnabled ? PageSize : -1,
            };

            VView.SearchBox.UpdateUI(updateAllProps: false);
            VView.PagingControls.UpdateUI(updateAllProps: false);
            VView.Headers.UpdateUI(updateAllProps: false);
            VView.Rows.UpdateUI(updateAllProps: false);
        }

        public override void Dispose()
        {
            // The null-conditional call covers a presenter that was never initialised or is
            // disposed twice.
            _searchFilterScheduler?.Dispose();
            _searchFilterScheduler = null;
            base.Dispose();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Show dialog to edit the value of a cell
        /// </summary>
        /// <param name="label"><see cref="VLabel"/> for the cell to highlight when showing the dialog.</param>
        /// <param name="rowIdx">The row index of the cell.</param>
        /// <param name="dispColIdx">The displayed columnd index of the cell.</param>
        /// <param name="name">The name to display at the top of the dialog.</param>
        private void ShowEditRowDialog(VLabel label, int rowIdx, int dispColIdx, string? name)
        {
            // Taps are ignored while any dialog is open.
            if (Parent.Page.Dialog.IsShowing)
            {
                return;
            }

            // Read-only tables and tables without inline edit always open the full row editor for
            // the tapped row.
            if (Model.IsReadOnly || !EnableInlineEdit)
            {
                _info.RowIdx = rowIdx;
                Parent.JumpToTable(_info, TransitionAnimation.Right);
                return;
            }

            // Sibling tree elements named after this table's data name, after RemoveInternal, are
            // its rows. The one whose Multiplicity equals the tapped RepeatIndex holds the cells,
            // and a missing or childless row ends the tap.
            var colElements = Model.mTreeElement.Parent.GetChildrenWithName(FormulaUtils.RemoveInternal(Model.DataName));
            var colNames = new Dictionary<string, int>();

            TreeElement? treeElement = colElements.FirstOrDefault(t => t.Multiplicity == rowIdx);
            int numcols = treeElement?.GetNumChildren() ?? 0;
            if (numcols == 0)
            {
                return;
            }
            // Maps each non-repeatable child's name to its child index, so the header's stored
            // name can be turned into the index of the cell to edit.
            for (int i = 0; i < numcols; i++)
            {
                TreeElement te = treeElement!.GetChildAt(i);
                if (!te.Repeatable)
                {
                    colNames.Add(te.Name, i);
                }
            }
            int colIdx = colNames.FirstOrDefault(t => t.Key == VView.Headers[dispColIdx].Data).Value;
            TreeElement cellElement = treeElement!.GetChildAt(colIdx);
            // The cell's prompt is looked up among the table's question prompts by data name, and
            // decides which input kinds the dialog allows.
            var table = Parent.FormController.GetQuestionPrompts(Model.TableIndex);
            FormEntryPrompt cellPrompt = table.FirstOrDefault(p => p.DataName == cellElement.Name);
            string appearance = cellPrompt.AppearanceHint ?? string.Empty;
            // Integers need an input control with type Integer or 13 and appearance 'numbers' or
            // none. Decimals need type Decimal with no appearance. Text needs type Text with
            // either no appearance or one that maps to a specific InputFormat.
            bool isInt = cellPrompt.ControlType == FormEntryController.CONTROL_INPUT && (cellPrompt.DataType == NRosa.Core.Constants.DataType.Integer || cellPrompt.DataType == 13) &&
                (appearance.Equals("numbers", StringComparison.CurrentCultureIgnoreCase) || appearance.Equals(string.Empty));
            bool isDecimal = cellPrompt.ControlType == FormEntryController.CONTROL_INPUT && cellPrompt.DataType == NRosa.Core.Constants.DataType.Decimal && appearance.Equals(string.Empty);
            var inputFormat = StringWidgetPR.GetInputFormat(appearance);
            bool isString = cellPrompt.ControlType == FormEntryController.CONTROL_INPUT && cellPrompt.DataType == NRosa.Core.Constants.DataType.Text &&
                (appearance.Equals(string.Empty) || inputFormat != InputFormat.Any);
            // Any other cell type, and any read-only cell, opens the full row editor instead of
            // the inline dialog.
            if ((!isString && !isInt && !isDecimal) || cellPrompt.IsReadOnly)
            {
                _info.RowIdx = rowIdx;
                Parent.JumpToTable(_info, TransitionAnimation.Right);
                return;
            }

            if (isString)
            {
                Parent.Page.InputDialog.fieldType = VInputDialogBox.FieldType.String;
            }

            if (isInt)
            {
                Parent.Page.InputDialog.fieldType = VInputDialogBox.FieldType.Integer;
            }

            if (isDecimal)
            {
                Parent.Page.InputDialog.fieldType = VInputDialogBox.FieldType.Decimal;
                int precision = -1;
                bool customPrecision = false;
                // A 'precision' attribute limits decimal places only when it parses as an integer,
                // so '2' allows two fractional digits. 'Any' or a non-number leaves -1.
                if (cellPrompt.FormElement.Attributes.ContainsKey("precision"))
                {
                    string precisionS = cellPrompt.FormElement.Attributes["precision"];
                    customPrecision = precisionS != "Any" && int.TryParse(precisionS, out precision);
                }
                Parent.Page.InputDialog.MaxDecimalFractions = customPrecision ? precision : -1;
            }

            string orginalBgColor = label.BgColor;
            label.BgColor = "#D3D3D3"; // highlight the selected cell

            // Prompt the user for input
            Parent.Page.InputDialog.Title = VirtualUI.T.Edit + ": " + name;
            Parent.Page.InputDialog.Option1 = VirtualUI.T.Ok;
            Parent.Page.InputDialog.Option2 = VirtualUI.T.Cancel;
            Parent.Page.InputDialog.Option3 = VirtualUI.T.EditRow;
            // A display value that is the literal text 'null' is shown as an empty field.
            Parent.Page.InputDialog.DefaultValue = cellElement.DisplayValue != "null" ? cellElement.DisplayValue : string.Empty;
            // maxlength defaults to -1 when the attribute is absent.
            Parent.Page.InputDialog.MaxInputLength = cellPrompt.FormElement.GetAttributeValueInt("maxlength", -1);
            // The callback restores the cell colour first, so the highlight is removed whichever
            // option is chosen.
            Parent.Page.InputDialog.OptionSelected = (OptionSelectedResult option) =>
            {
                label.BgColor = orginalBgColor;

                // Note: Option1 = ok, Option2 = cancel, Option3 = edit the whole row.
                switch (option.Option)
                {
                    case DialogOption.Option1:
                        if (cellElement == null)
                        {
                            return; // There is no value in the cell, so can't save edit. Depending where user cancelled the edit, this may be normal. 
                        }

                        // Input is normalised by parsing. '007' becomes '7' for integers, decimals
                        // are re-formatted with SharedUtils.CurrentCulture, and empty text stays
                        // empty so the cell can be cleared. A parse failure returns without
                        // saving.
                        try
                        {
                            if (isInt)
                            {
                                // fail on invalid int
                                option.Input = option.Input == string.Empty ? string.Empty : int.Parse(option.Input).ToString();
                            }

                            if (isDecimal)
                            {
                                // fail on decimal
                                option.Input = option.Input == string.Empty ? string.Empty : double.Parse(option.Input).ToString(SharedUtils.CurrentCulture);
                            }
                        }
                        catch
                        {
                            return;
                        }

                        // The write runs on the background worker. It stores the text as
                        // StringData, evaluates the triggerables for the cell's reference, and
                        // reloads the rows without clearing the search so dependent values can be
                        // redisplayed.
                        Parent.BgWorker.Queue(() =>
                        {
                            cellElement.SetValue(new StringData(option.Input.ToString() ?? string.Empty), false);
                            Parent.FormController.FormDef.TriggerTriggerables(cellElement.GetRef());
                            FetchInternalRows();
                        });
                        break;

                    case DialogOption.Option2: // cancel selected; do nothing
                        break;

                    case DialogOption.Option3:
                        // edit selected
                        _info.RowIdx = rowIdx;
                        Parent.JumpToTable(_info, TransitionAnimation.Right);
                        break;
                }
            };
            Parent.Page.InputDialog.Show();
        }

        /// <summary>
        /// Header text comes from the question's inner label when it has no TextID. Otherwise the
        /// 'long' text form is used, falling back to the default form. Empty text returns empty.
        /// Other text is filled as a template against the current form index. XPath errors show the
        /// unknown string between asterisks, and any other error is rethrown as XPathException
        /// naming this table's data name.
        /// </summary>
        private string? GetHeaderText(QuestionDef qdef)
        {
            FormDef form = Parent.FormController.FormDef;
            string labelText;
            if (string.IsNullOrEmpty(qdef.TextID))
            {
                labelText = qdef.LabelInnerText;
            }
            else
            {
                labelText = form.GetIText(qdef.TextID, "long");
                if (labelText == null)
                {
                    // Try again with no form
                    labelText = form.GetIText(qdef.TextID, null);
                }
            }

            if (string.IsNullOrEmpty(labelText))
            {
                return string.Empty;
            }

            try
            {
                return form.FillTemplateString(labelText, Parent.FormController.FormIndex.GetReference());
            }
            catch (NRosa.Xpath.XPathException)
            {
                return $"*{AppStrings.Current.Unknown}*";
            }
            catch (Exception e)
            {
                throw new NRosa.Xpath.XPathException("Text failed for '" + Model.DataName + "'.\n" + e.Message);
            }
        }

        #endregion

        #region Properties

        private string? _searchRegexPattern;
        /// <summary>
        /// Pattern from 'acregex'. Null or empty means ApplySearch uses plain text matching.
        /// </summary>
        private string? SearchRegexPattern
        {
            get
            {
                return _searchRegexPattern;
            }
            set
            {
                _searchRegexPattern = value;
            }
        }

        /// <summary>
        /// Set or get the current search filter string.<br/>
        /// The value is returned in lower case so that comparisons ignore case.
        /// </summary>
        private string? Search { get => _search?.ToLowerSafe(); set => VView.SearchBox.Text = _search = value ?? string.Empty; }

        /// <summary>
        /// Set or get the search value that was last applied.<br/>
        /// Used to avoid reconstructing the list when search has not changed.
        /// </summary>
        private string? LastSearch { get => _lastSearch; set => _lastSearch = value?.ToLower() ?? string.Empty; }

        /// <summary>
        /// Get the total number of rows in the filtered set.
        /// </summary>
        private int TotalRows => SearchedRows?.Count ?? 0;

        /// <summary>
        /// Get the offset in the main list of the first row of the current page.
        /// </summary>
        private int PagingRowOffset => PageSize * CurrentPage;

        /// <summary>
        /// Index of the first paging index.<br/>
        /// This is used so that the semantic of the first page index isn't littered across the code.
        /// </summary>
        private int FirstPage => 0;

        /// <summary>
        /// The default font size to use in labels for table cells.
        /// </summary>
        private int TextSize => VirtualUI.D.IsTablet ? VirtualUI.S.FontSize_M : VirtualUI.S.FontSize_S;

        /// <summary>
        /// Determine if the add row button should be displayed.
        /// </summary>
        private bool AddRowButtonVisible => !Model.IsReadOnly && (VView.RowAddBtn.Text.HasValue() || VView.RowAddBtn.Icon.HasValue());

        /// <summary>
        /// Determine if the search box should be displayed, which depends on the table having rows and search being enabled.
        /// </summary>
        private bool SearchBoxVisible => SourceRows?.Count > 0 && ShowSearch;

        #endregion

        #region Inner Classes

        /// <summary>
        /// Pairs a row's values with the index used to find its tree element. FetchInternalRows
        /// sets RepeatIndex to the row's position in the loaded list.
        /// </summary>
        private class TableRow
        {
            /// <summary>
            /// The cell values of the row.
            /// </summary>
            public RowData DisplayRow { get; set; }

            /// <summary>
            /// If the source data is from a repeat, this will be the index of the repeat, otherwise -1
            /// </summary>
            public int RepeatIndex { get; set; } = -1;
        }

        #endregion
    }
}
