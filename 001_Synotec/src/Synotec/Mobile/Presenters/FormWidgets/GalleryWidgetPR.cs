/*
 * Shows a repeat group as a grid of image thumbnails with captions, and adds images to it by
 * camera capture or by multi-select from the device gallery. Rows come from the parent form
 * presenter for the group's table index. They pass through search filtering (plain text or an
 * acregex pattern) and then paging before being laid out, moving through SourceRows, SearchedRows
 * and PagedRows in that order. Incoming files are renamed into the form's data directory by
 * ProcessMediaFiles; ApplyWatermarkAndTriggerHotDataDependencies then sets per-image hot data,
 * reruns dependent calculations and stamps watermark text. The current page and search text are
 * stored as tree element attributes so a rebuilt widget can restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages.FormWidgets;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Instance;
using NRosa.Form.Api;
using NRosa.Xpath;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class GalleryWidgetPR : FormWidgetPresenter<GalleryVWidget>, IGetsExternalData
    {
        /// <summary>
        /// Debounce delay for the search box: each keystroke reschedules the filter, so filtering
        /// runs only after typing pauses for this long.
        /// </summary>
        private const int SEARCH_FILTER_DELAY_MS = 500;
        /// <summary>
        /// Placeholder in the acregex attribute that is replaced by the regex-escaped search text
        /// before the pattern is compiled.
        /// </summary>
        private const string REGEXSEARCHTERMPARAMETER = "{{this}}";

        private const int DEFAULT_PAGE_SIZE = 6;
        private const int COLUMNS_PHONE = 4;
        private const int COLUMNS_TABLET = 7;

        /// <summary>
        /// Upper bound on images taken in one selection, and the slot count reported when the group
        /// has no repeatMax.
        /// </summary>
        public const int MAX_IMAGES = 6;

        private TableInfo _info;
        private BackgroundScheduler _searchFilterScheduler;

        /// <summary>
        /// With no repeatMax (-1) this is MAX_IMAGES. Otherwise it is the remaining capacity, e.g.
        /// repeatMax 10 with 7 rows gives 3.
        /// </summary>
        public int OpenImageSlots => RepeatMax.Value != -1 ? RepeatMax.Value - RepeatCount : MAX_IMAGES;

        public bool IsWaitingForData { get; set; }

        public int ImagesPerRow { get; } = 3;

        /// <summary>
        /// Thumbnails and caption labels are a quarter of the screen width, re-read on each layout
        /// pass through WidthFn.
        /// </summary>
        public int ImageSize => (int)(VirtualUI.D.ScreenWidth * 0.25);

        public string CaptionDataName => Model?.FormElement?.GetAttributeValue("captionDataName") ?? string.Empty;

        public bool ShowCaptionPopup => CaptionDataName?.Trim().HasValue() is true;

        public bool CopyToGallery => Model?.FormElement?.GetAttributeValueBool("gallerySave") is true;

        /// <summary>
        /// The repeat group definition at this widget's table index; its attributes drive RepeatMax
        /// and its first child's children drive the display columns.
        /// </summary>
        private GroupDef _groupDef => (Parent.FormController.FormDef.GetChild(Model.TableIndex) as GroupDef);

        /// <summary>
        /// Falls back to -1 when repeatMax is absent or not a number, so in practice this is never
        /// null and -1 means unlimited.
        /// </summary>
        public int? RepeatMax => _groupDef.Attributes.GetValueOrDefault("repeatMax").ToIntOrNull() ?? -1;

        public bool IncludeGeo => Model?.FormElement?.GetAttributeValueBool("includeGeo") is true;

        public bool FastAcquisition => Model?.FormElement?.GetAttributeValueBool("fastAcquisition") is true;

        public int GeoAccuracy => Model.FormElement.GetAttributeValueInt("accuracy", 10);

        /// <summary>
        /// A watermark is drawn only when a template or formula is configured; templateValue is
        /// evaluated in preference to formulaValue.
        /// </summary>
        public bool ShouldApplyWatermark => Model.FormElement.GetAttributeValue("templateValue").HasValue() ||
                                            Model.FormElement.GetAttributeValue("formulaValue").HasValue();

        public string WatermarkBgColor => Model.FormElement.GetAttributeValue("watermarkBgColor") ?? "transparent";

        public ScreenDesignFontStyle WatermarkStyle => Model.FormElement.FromJsonAttribute<ScreenDesignFontStyle>("watermarkStyle") ??
                                                       new ScreenDesignFontStyle();

        public bool EnableWatermarkStrokeOutline => Model.FormElement.GetAttributeValue("enableWatermarkStrokeOutline").ToBoolOrNull() is true;

        public ScreenDesignAlignment WatermarkAlignment =>
            Model.FormElement.GetAttributeValueEnum("watermarkAlignment", ScreenDesignAlignment.TopLeft);

        #region paging
        private string SearchRegexPattern { get; set; }
        /// <summary>
        /// The getter returns the lowercased text. The setter also writes the value into the search
        /// box, so assigning Search keeps the box and the filter in step.
        /// </summary>
        private string Search { get => _search.ToLowerSafe(); set => _search = VView.SearchBox.Text = value ?? string.Empty; }
        /// <summary>
        /// Stored lowercased so the comparison with Search in ApplySearch is not thrown off by
        /// case.
        /// </summary>
        private string LastSearch { get => _lastSearch; set => _lastSearch = value?.ToLower() ?? string.Empty; }
        private int TotalRows => SearchedRows?.Count ?? 0;
        private int PagingRowOffset => PageSize * CurrentPage;
        private int FirstPage => 0;

        private int MaxDisplayColumns => VirtualUI.D.IsTablet ? COLUMNS_TABLET : COLUMNS_PHONE;
        private int ColumnTextSize => (VirtualUI.D.IsTablet ? VirtualUI.S.FontSize_M : VirtualUI.S.FontSize_S) - 2;

        public bool PagingAndSearchEnabled { get; set; } = false;

        public PageDirection PageDirection { get; set; }

        public int CurrentPage
        {
            get => _currentPage;
            // Every assignment is clamped to [FirstPage, LastPage]. LastPage depends on
            // SearchedRows, so the search results must be updated before the page is set.
            private set => _currentPage = Math.Clamp(value, FirstPage, LastPage);
        }

        public int LastPage
        {
            get
            {
                // Fewer rows than one page, including zero rows, means a single page at index 0.
                if (TotalRows < PageSize)
                    return FirstPage;

                // Rounds the row count up to whole pages, then converts to a zero-based index.
                // With PageSize 6: 13 rows gives remainder 1, (13+6-1)/6 = 3, so last page 2; 12
                // rows gives 12/6 = 2, so last page 1.
                var remainder = TotalRows % PageSize;
                return ((remainder == 0 ? TotalRows / PageSize : (TotalRows + PageSize - remainder) / PageSize) - (TotalRows != 0 ? 1 : 0));
            }
        }

        /// <summary>
        /// The search box appears only when paging is on and the unfiltered rows exceed one page.
        /// </summary>
        private bool SearchBoxVisible => PagingAndSearchEnabled && SourceRows?.Count > PageSize;

        /// <summary>
        /// Positions within each row's data that are shown. They are filled once by
        /// RefreshDisplayColumns as consecutive indexes 0..n-1.
        /// </summary>
        public List<int> DisplayColumnIndexes { get; set; } = new List<int>();
        public int PageSize { get; private set; } = DEFAULT_PAGE_SIZE;
        private List<GalleryRow> SourceRows { get; set; } = new List<GalleryRow>();
        private List<GalleryRow> SearchedRows { get; set; } = new List<GalleryRow>();
        private List<GalleryRow> PagedRows { get; set; } = new List<GalleryRow>();
        private List<int> SearchColumns { get; set; } = new List<int>();
        private string _lastSearch = string.Empty;
        private string _rememberedSearch = string.Empty;
        private string _search = string.Empty;
        /// <summary>
        /// Page restored from the tree element on rebuild. It is consumed by the first ApplyPaging
        /// and then set to null.
        /// </summary>
        private int? _rememberedPage = 0;
        private int _currentPage;
        /// <summary>
        /// True only between CaptureTapped and ProcessMediaFiles, so SetFile knows whether to copy
        /// the file to the device gallery.
        /// </summary>
        private bool _isCapture;
        #endregion

        /// <summary>
        /// Pairs a display row with its position in the unfiltered source, so a tap can open the
        /// correct repeat instance after search and paging have removed rows.
        /// </summary>
        private class GalleryRow
        {
            public int RepeatIndex { get; set; } = -1;
            public RowData DisplayRow { get; set; }
        }

        public GalleryWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();

            // The controls area turns white only when the widget has a real, non-transparent
            // background colour.
            VView.Controls.BgColorFn = v => VView.BgColor.HasValue() && VView.BgColor != "transparent" ? "#FFFFFF" : null;

            // Capture and choose buttons are hidden for read-only prompts.
            VView.CaptureBtn.Set(size: ButtonSize, visibleFn: v => !Model.IsReadOnly, tapped: CaptureTapped);
            VView.ChooseBtn.Set(size: ButtonSize, visibleFn: v => !Model.IsReadOnly, tapped: ChooseTapped);
            // When the box is visible it starts with the remembered search text from a previous
            // instance of the widget.
            VView.SearchBox.Set(text: SearchBoxVisible ? _rememberedSearch ?? Search : string.Empty,
                placeholder: Model.PlaceholderText.HasValue() ? Model.PlaceholderText : VirtualUI.T.Search,
                textChanged: text =>
                {
                    Search = text;
                    // Reschedules the background filter, so ApplySearch runs once after typing
                    // stops rather than on every character.
                    _searchFilterScheduler?.Schedule(SEARCH_FILTER_DELAY_MS);
                },
                visibleFn: o => SearchBoxVisible);

            // Paging controls appear only when paging is on and there is more than one page.
            VView.PagingControls.Set(visibleFn: o => PagingAndSearchEnabled && (LastPage > 0), forceDisableScrollbar: false);
            // Each paging button follows the same pattern: ignore taps at the boundary, move the
            // page, record the direction, refresh the controls, then page without reset so the new
            // page is kept.
            VView.PagingControls.PageFirst.Set(enabledFn: o => CurrentPage > FirstPage, tapped: () =>
            {
                if (CurrentPage == FirstPage) return;
                CurrentPage = FirstPage;
                PageDirection = PageDirection.Left;

                VView.PagingControls.UpdateUI(updateAllProps: false);
                ApplyPaging();
            });
            VView.PagingControls.PagePrevious.Set(enabledFn: o => CurrentPage > FirstPage, tapped: () =>
            {
                if (CurrentPage == FirstPage) return;
                CurrentPage--;
                PageDirection = PageDirection.Left;

                VView.PagingControls.UpdateUI(updateAllProps: false);
                ApplyPaging();
            });
            // Pages are stored zero-based and displayed one-based, e.g. page 0 of last page 2
            // reads "1 of 3".
            VView.PagingControls.PageLabel.Set(textFn: o => $"{CurrentPage + 1} of {LastPage + 1}");
            VView.PagingControls.PageNext.Set(enabledFn: o => CurrentPage < LastPage, tapped: () =>
            {
                if (CurrentPage == LastPage) return;
                CurrentPage++;
                PageDirection = PageDirection.Right;

                VView.PagingControls.UpdateUI(updateAllProps: false);
                ApplyPaging();
            });
            VView.PagingControls.PageLast.Set(enabledFn: o => CurrentPage < LastPage, tapped: () =>
            {
                if (CurrentPage == LastPage) return;
                CurrentPage = LastPage;
                PageDirection = PageDirection.Right;

                VView.PagingControls.UpdateUI(updateAllProps: false);
                ApplyPaging();
            });
        }

        public override void Initialise()
        {
            base.Initialise();

            // An acthreshold attribute switches on paging and search and becomes the page size.
            // Without it, every row is shown on one page and nothing is restored.
            var acThreshold = Model.FormElement.GetAttributeValueInt("acthreshold", -1);
            if (acThreshold != -1)
            {
                PageSize = acThreshold;
                PagingAndSearchEnabled = true;
                // Page and search text saved on the tree element by ApplyPaging and ApplySearch
                // are read back here, so a rebuilt widget returns to where the user was.
                _rememberedPage = Model.mTreeElement.GetAttributeValue(null, "CurrentPage").ToIntOrNull();
                _rememberedSearch = Model.mTreeElement.GetAttributeValue(null, "Search") ?? string.Empty;
            }

            SearchRegexPattern = Model.FormElement.GetAttributeValue("acregex");
            // Search looks at data columns 1 to 7, matching the number of columns fetched per row.
            SearchColumns = Enumerable.Range(1, COLUMNS_TABLET).ToList();
            // The scheduler must exist before FetchInternalRows, because search-box typing relies
            // on it to rerun ApplySearch on the background worker.
            _searchFilterScheduler = Parent.BgWorker.GetScheduler(() =>
            {
                ApplySearch();
            });

            // Display columns are worked out before the first fetch, because laying out rows reads
            // DisplayColumnIndexes.
            RefreshDisplayColumns();
            FetchInternalRows();

            // Built after the first fetch, so the row counts reflect that fetch. RowIdx is filled
            // in later by the tap handlers before jumping.
            _info = new TableInfo
            {
                Widget = Model.FormIndex,
                TableStart = Model.TableIndex,
                TableTitle = Model.QuestionText,
                TotalRowCount = TotalRows,
                RowCount = PagedRows.Count,
            };
        }

        public override IAnswerData GetAnswer() => null;

        public override void ClearAnswer()
        {
            // Intentionally left blank
        }

        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            base.RefreshWidget(changeFlag);

            // A filter change replaces the source rows and discards the current search, going back
            // to the remembered search if one is still pending.
            if (changeFlag == FormElementStateChange.Filter)
            {
                PageDirection = PageDirection.None;
                FetchInternalRows(true);
            }
        }

        protected override WidgetDisplayType DisplayType => WidgetDisplayType.Vertical;
        protected override bool DisplaySmall => !VirtualUI.D.IsTablet;

        /// <summary>
        /// Stored names may carry a geo suffix after '|', as added by SetFile; only the part before
        /// it names the file in the data directory.
        /// </summary>
        public string GetFilePath(string fileName) => !fileName.HasValue()
            ? string.Empty
            : Path.Combine(Parent.FormEntry.DataDirectory, fileName.Split('|')[0]);

        /// <summary>
        /// Keys are file names as stored in the data; values are the tree references of the repeat
        /// instances that hold them.
        /// </summary>
        public void ApplyWatermarkAndTriggerHotDataDependencies(Dictionary<string, TreeReference> fileRefPairs)
        {
            if (!fileRefPairs.HasValues()) return;

            ImageWatermarker watermarker = null;
            if (ShouldApplyWatermark)
            {
                watermarker = VirtualUI.D.GetWatermarker();
                watermarker.BgColor = WatermarkBgColor;
                watermarker.Style = WatermarkStyle;
                watermarker.Alignment = WatermarkAlignment;
                watermarker.EnableWatermarkStrokeOutline = EnableWatermarkStrokeOutline;
            }

            // Gallery metadata from hot data, keyed by file name after ProcessMediaFiles re-keyed
            // it; it may be absent.
            var galleryMetaData = EvaluationContext.GetHotData(HotDataType.GalleryMeta)
                as Dictionary<string, GalleryImageData>;

            //apply watermark
            foreach (var (filePath, treeRef) in fileRefPairs)
            {
                // Hot data is initialised per instance before the image date and position are set,
                // so each image's dependants see its own values.
                EvaluationContext.InitHotData(treeRef.GetNameLast());

                if (galleryMetaData.HasValues() && galleryMetaData.ContainsKey(filePath))
                {
                    EvaluationContext.SetHotData(HotDataType.ImgDate, galleryMetaData[filePath].ImageDate);
                    EvaluationContext.SetHotData(HotDataType.GeoPosition, galleryMetaData[filePath].GeoData);
                }

                //any hot data dependencies this image has should be triggered/regenerated (after hot data set)
                Parent.FormController.FormDef.TriggerTriggerables(treeRef);

                if (ShouldApplyWatermark)
                {
                    // The shared watermarker gets a new text function on each pass, capturing this
                    // iteration's treeRef, and ApplyToFile uses it straight away.
                    watermarker.TextFn = () =>
                    {
                        try
                        {
                            var templateText = Model.FormElement.GetAttributeValue("templateValue");
                            if (templateText.HasValue())
                                return Model.EvalText(templateText, treeRef);

                            var formula = Model.FormElement.GetAttributeValue("formulaValue");
                            if (formula.HasValue())
                                return Model.EvalFormula(formula, treeRef);

                            return string.Empty;
                        }
                        catch (XPathException ex)
                        {
                            Parent.ShowAlert(ex.Message);

                            return string.Empty;
                        }
                    };

                    // The stored value is reduced to a media file name and then to a
                    // data-directory path before the watermark is drawn.
                    watermarker.ApplyToFile(GetFilePath(filePath.GetMediaFileName()), saveImagePath: false, silent: false);
                }
            }

            // Only a watermarker that was created here is cleared.
            watermarker?.ClearInstance();
        }

        public List<string> ProcessMediaFiles(List<string> filePaths)
        {
            // Returns null for a null or empty list, and otherwise one stored name for each file
            // kept.
            if (!filePaths.HasValues()) return null;

            // Extra files are removed from the caller's list in place, so with 2 open slots a
            // 5-file list is cut to its first 2.
            var slots = Math.Min(OpenImageSlots, MAX_IMAGES);

            // protect against TFO-sent extras
            if (filePaths.Count > slots)
                filePaths.RemoveRange(slots, filePaths.Count - slots);

            // Image Capture hot data should be used until galleryMetaData is fully implemented
            // in the image capture app
            var dataDate = CoreTime.Now;
            if (EvaluationContext.HasHotData(HotDataType.ImgDate))
                dataDate = (DateTime)EvaluationContext.GetHotData(HotDataType.ImgDate);

            var galleryMetaData = EvaluationContext.GetHotData(HotDataType.GalleryMeta)
                as Dictionary<string, GalleryImageData>;

            var fileNames = new List<string>();
            foreach (var path in filePaths)
            {
                // Each file gets a name one second later than the one before. Starting from
                // 10:00:00 the first file is stamped 10:00:01, the second 10:00:02, so names stay
                // unique within a batch.
                dataDate = dataDate.AddSeconds(1);
                var newName = SetFile(path, dataDate.ToString("yyMMddHHmmssffffff"));

                // Metadata is moved from the incoming path to the new stored name, geo suffix
                // included, which is the key ApplyWatermarkAndTriggerHotDataDependencies looks up.
                if (galleryMetaData.HasValues() && galleryMetaData.ContainsKey(path))
                {
                    galleryMetaData[newName] = galleryMetaData[path];
                    galleryMetaData.Remove(path);
                }

                fileNames.Add(newName);
            }

            // Clears the waiting state set by the tap handlers and refreshes the choose button.
            IsWaitingForData = false;
            _isCapture = false;
            VView.ChooseBtn.UpdateUI(false);

            return fileNames;
        }

        /// <summary>
        /// Moves the file into the form's data directory under destFileName plus the original
        /// extension, and returns the name to store.
        /// </summary>
        private string SetFile(string filePath, string destFileName)
        {
            if (!filePath.HasValue()) return string.Empty;

            var ext = Path.GetExtension(filePath);
            var fileName = destFileName + ext;
            var filePathDestination = Path.Combine(Parent.FormEntry.DataDirectory, fileName);

            // The file is copied and then the source deleted, so after this call the file exists
            // only in the data directory.
            AppConfig.FileSystem.FileCopy(filePath, filePathDestination);
            AppConfig.FileSystem.FileDelete(filePath);

            // Only camera captures are copied to the device gallery, and only when the gallerySave
            // attribute is true.
            if (_isCapture && CopyToGallery)
                VirtualUI.D.CopyToGallery(Parent.Context, filePathDestination);

            if (!IncludeGeo)
                return fileName;

            var geo = AppConfig.Geo.GetGpsDataFromImage(filePathDestination);
            // With includeGeo, GPS data read from the image is appended after '|', e.g.
            // "name.jpg|<geo data>". When the image has no GPS data the bare name is returned.
            return geo == null ? fileName : $"{fileName}|{geo.ToDataString()}";
        }

        /// <summary>
        /// Adding is allowed when there is no limit (null or -1) or the repeat count is still below
        /// repeatMax.
        /// </summary>
        private bool ValidateRepeatMax() => (RepeatMax == null || RepeatMax == -1 || RepeatMax > RepeatCount);

        public void ChooseTapped()
        {
            if (!ValidateRepeatMax())
            {
                Parent.ShowAlert(VirtualUI.T.RepeatLimitHit);
                return;
            }

            _isCapture = false;
            IsWaitingForData = true;

            // With the full MAX_IMAGES available, the limit alert is shown and the picker opens at
            // once. Otherwise a dialog first tells the user how many images are left.
            if (OpenImageSlots >= MAX_IMAGES)
            {
                Parent.ShowAlert(VirtualUI.T.GalleryMaxImages.Fmt(MAX_IMAGES));
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageMultiSelect), result =>
                {
                    // A failed navigation ends the wait. Successful results arrive later through
                    // ProcessMediaFiles.
                    if (result.Failed)
                    {
                        Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                        IsWaitingForData = false;
                    }
                }, false, false);

                return;
            }

            Parent.Page.Dialog.Title = VirtualUI.T.PleaseNote;
            Parent.Page.Dialog.Message = VirtualUI.T.GalleryImagesLeft.Fmt(OpenImageSlots);
            Parent.Page.Dialog.Option1 = VirtualUI.T.Ok;
            Parent.Page.Dialog.Option2 = null;
            Parent.Page.Dialog.Option3 = null;
            // Any dialog option opens the picker; only OK is offered.
            Parent.Page.Dialog.OptionSelected = option =>
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageMultiSelect), result =>
                {
                    if (result.Failed)
                    {
                        Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                        IsWaitingForData = false;
                    }
                }, false, false);
            Parent.Page.Dialog.Show();
        }

        public void CaptureTapped()
        {
            if (!ValidateRepeatMax())
            {
                Parent.ShowAlert(VirtualUI.T.RepeatLimitHit);
                return;
            }

            IsWaitingForData = true;
            _isCapture = true;

            var navArgs = new List<object>();

            if (IncludeGeo)
            {
                // Geo-tagged capture needs GPS. Without it, capture stops before any hot data is
                // set or navigation happens.
                if (!AppConfig.Geo.HasGPS)
                {
                    Parent.ShowAlert(VirtualUI.T.EnableGPS);
                    IsWaitingForData = false;
                    return;
                }

                // Location capture starts before the camera opens, so a fix can be gathered while
                // the photo is taken.
                AppConfig.Geo.CaptureLocation(null, 30, GeoAccuracy, !FastAcquisition, true, FastAcquisition);
            }

            try
            {
                // Hot data for this prompt is initialised and stamped with the capture time.
                // ProcessMediaFiles later reads that time as the base for file names.
                EvaluationContext.InitHotData(Model.DataName);
                EvaluationContext.SetHotData(HotDataType.ImgDate, CoreTime.Now);

                var imagePath = AppConfig.TempImageCapturePath;

                // The basic camera is an in-app page that takes a callback, resize setting and
                // metadata scaler; otherwise an external capture view is opened with the temp
                // path.
                if (AppConfig.User.BasicCamera)
                {
                    void Bc(string path)
                    {
                        // Passes the captured path back to the parent as an image-capture result.
                        Parent.HandleExternalResult(AppView.ImageCapture, path);
                    }

                    // The basic camera writes to the prompt's existing media file when one is
                    // named; otherwise it is given no path.
                    imagePath = Model.MediaFileName.HasValue() ? Path.Combine(Parent.Model.DataDirectory, Model.MediaFileName) : null;
                    navArgs.Clear();
                    navArgs.AddRange(new object[]
                    {
                        (Action<string>)Bc,
                        imagePath,
                        Parent.ImgResizeTo,
                        IncludeGeo,
                        (Action<string, GeoPosition, int>)VirtualUI.D.ScaleImageAndAddMetaData
                    });

                    AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ImageCapture, navArgs.ToArray()));
                }
                else
                {
                    navArgs.AddRange(new object[] { imagePath, IncludeGeo });
                    AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtImageCapture, navArgs.ToArray()));
                }
            }
            catch (XPathException xpex)
            {
                // On any failure the location capture started above is stopped, and the waiting
                // state is cleared so the widget accepts taps again.
                AppConfig.Geo.RaiseLocationCapturedAndStop();
                Parent.ShowAlert(xpex.Message);
                IsWaitingForData = false;
            }
            catch (Exception ex)
            {
                AppConfig.Geo.RaiseLocationCapturedAndStop();
                AppConfig.Logger.Error(ex, null, false);
                Parent.ShowAlert(VirtualUI.T.CouldNotCaptureImage);
                IsWaitingForData = false;
            }
        }

        /// <summary>
        /// A question is a display column when it is not marked noDisplay and is an input, a
        /// select, a trigger or has gallery appearance. An appearance containing "action" or
        /// "datasource" excludes it.
        /// </summary>
        public static bool IsDisplayColumn(QuestionDef q)
        {
            if (q == null || q.Attributes.ContainsKey("noDisplay")) return false;

            var isDisplayType = q.ControlType is Constants.CONTROL_INPUT or Constants.CONTROL_SELECT_ONE
                or Constants.CONTROL_SELECT_MULTI
                || q.AppearanceAttr == "gallery"
                || q.ControlType == Constants.CONTROL_TRIGGER;

            return isDisplayType && (q.AppearanceAttr == null
                                     || (!q.AppearanceAttr.Contains("action")
                                         && !q.AppearanceAttr.Contains("datasource")));
        }

        private void RefreshDisplayColumns()
        {
            // Columns come from the children of the group's first child.
            var children = (Parent.FormController.FormDef.GetChild(Model.TableIndex) as GroupDef).Children[0]
                .Children;

            var i = 0;
            foreach (var child in children)
            {
                if (!IsDisplayColumn(child as QuestionDef)) continue;

                // The counter counts only display columns, so the stored indexes are 0..n-1 with n
                // capped at COLUMNS_TABLET (7), not positions among all children.
                if (++i > COLUMNS_TABLET) break;
                DisplayColumnIndexes.Add(i - 1);
            }
        }

        private void FetchInternalRows(bool resetSearch = false)
        {
            // Each row keeps its position in the full list as RepeatIndex before any filtering.
            SourceRows = Parent.GetRowsForTable(Model.TableIndex, COLUMNS_TABLET, isGallery: true)
                .Select((r, i) => new GalleryRow
                {
                    RepeatIndex = i,
                    DisplayRow = new RowData { Data = r }
                }).ToList();

            ApplySearch(resetSearch);
        }

        private void ApplySearch(bool reset = false)
        {
            // With paging off, every source row is shown and laid out here.
            if (!PagingAndSearchEnabled)
            {
                SearchedRows = SourceRows;
                ApplyPaging(true);
            }

            //search results should be identical..
            if (!reset && Search.FastEqualsIgnoreCase(LastSearch) && LastSearch.HasValue()) return;

            // A reset clears both current and remembered search, so a filter change never brings
            // back the old text.
            if (reset)
            {
                LastSearch = Search = string.Empty;
                _rememberedSearch = null;
            }

            // An empty search restores any remembered text once and then discards it; if nothing
            // is remembered, all source rows are kept.
            if (!Search.HasValue())
            {
                (LastSearch, Search) = (_rememberedSearch ?? string.Empty, _rememberedSearch ?? string.Empty);
                SearchedRows = SourceRows;
                _rememberedSearch = null;
            }

            LastSearch = Search;
            if (SearchRegexPattern.HasValue())
            {
                // "{{this}}" in the acregex attribute is replaced by the escaped search text, so
                // regex metacharacters typed by the user are matched literally.
                var searchRegex = new Regex(SearchRegexPattern.Replace(REGEXSEARCHTERMPARAMETER, Regex.Escape(Search ?? string.Empty)),
                    RegexOptions.IgnoreCase | RegexOptions.Compiled);

                // Matches search columns 1 to 7 of each row against the compiled pattern, e.g. an
                // acregex of "^{{this}}" keeps rows where a column starts with the typed text.
                SearchedRows = SourceRows.Where(r => r.DisplayRow.MatchesRegex(searchRegex, SearchColumns)).ToList();
            }
            else
                SearchedRows = SourceRows.Where(r => r.DisplayRow.MatchesText(Search, SearchColumns)).ToList();

            // ensure search string is remembered in case of invalidation via filter type change
            Model.mTreeElement.SetAttribute(null, "Search", Search.HasValue() ? Search : null);

            ApplyPaging(true);
        }

        private void ApplyPaging(bool reset = false)
        {
            // A reset (new search results) returns to the remembered page, or to the first page;
            // the CurrentPage setter clamps it to the new page range.
            if (reset) CurrentPage = _rememberedPage ?? FirstPage;

            // With PageSize 6, page 2 skips 12 rows and takes the next 6. Without paging, all
            // searched rows are kept.
            PagedRows = PagingAndSearchEnabled
                ? SearchedRows.Skip(PagingRowOffset).Take(PageSize).ToList()
                : SearchedRows;

            // The remembered page is applied at most once.
            _rememberedPage = null;

            // ensure row idx is remembered if widget invalidated via filter type change
            Model.mTreeElement.SetAttribute(null, "CurrentPage", CurrentPage.ToString());
            UpdateTableUI();
        }

        public override void Dispose()
        {
            // Stops pending debounced searches before the widget goes away.
            _searchFilterScheduler?.Dispose();
            _searchFilterScheduler = null;
            base.Dispose();
        }

        private void UpdateTableUI()
        {
            VView.Rows.Clear();
            // Each pass lays out ImagesPerRow items as a thumbnail row plus a caption row. The
            // loop runs at most PageSize/ImagesPerRow + 1 times, e.g. 3 passes for PageSize 6, and
            // ends early at the first empty slice.
            for (int i = 0; i <= PageSize / ImagesPerRow; i++)
            {
                var rowSlice = PagedRows.Skip(i * ImagesPerRow).Take(ImagesPerRow);
                if (!rowSlice.Any()) break;

                var row = new VLayout { Flex = { Width = 1, Margin = 10.Top(), AlignItems = FlexAlign.Center, Justify = FlexAlign.SpaceEvenly } };
                var columns = new VLayout { Flex = { Width = 1, Margin = 10.Bottom(), Justify = FlexAlign.SpaceEvenly } };

                foreach (var rowItem in rowSlice)
                {
                    // Takes the leading data values whose positions are display columns, capped at
                    // 4 on phones and 7 on tablets.
                    var displayColumns = rowItem.DisplayRow.Data.TakeWhile((d, i) => DisplayColumnIndexes.Contains(i)).Take(MaxDisplayColumns);

                    // First image column is thumbnail
                    var image = new VImage
                    {
                        Flex =
                        {
                            WidthFn = () => ImageSize,
                            MinHeight = 20
                        },
                        Tapped = () =>
                        {
                            // The tap opens the repeat instance for this item through its index in
                            // the unfiltered rows.
                            _info.RowIdx = rowItem.RepeatIndex;
                            Parent.JumpToTable(_info, TransitionAnimation.Right);
                        }
                    };

                    // The first display column is the image reference: either an HTTP URL to
                    // download or a stored file name.
                    var firstCol = displayColumns.First();
                    if (firstCol.IsHttpUrl())
                    {
                        var imgUrl = image.Url = firstCol;
                        // The download result comes back on the background worker and is then
                        // applied on the UI thread. The URL check drops a result that does not
                        // belong to this image's request.
                        FileLoader.RequestFilePath(firstCol, (path, uri) =>
                        {
                            Parent?.BgWorker?.Queue(() =>
                            {
                                if (Model == null || image == null) return;
                                if (imgUrl != uri) return;

                                Parent?.Context?.QueueOnUiThread(() =>
                                {
                                    if (Parent?.Page == null) return;

                                    image.Icon = null;
                                    image.Path = path;
                                    image.Url = null;
                                    // Marker values from the loader: a failure shows a not-found
                                    // icon and an in-progress download shows a loading icon. A
                                    // returned URL is displayed directly; any other value is a
                                    // local path, and the rows are redrawn.
                                    if (path == "FAILED")
                                    {
                                        image.Icon = SystemIcon.NotFound.ToString();
                                        image.Path = null;
                                        return;
                                    }

                                    if (path == "DOWNLOADING")
                                    {
                                        image.Icon = SystemIcon.Loading.ToString();
                                        image.Path = null;
                                        return;
                                    }

                                    if (path.IsValidUrl())
                                    {
                                        image.Url = path;
                                        image.Path = null;
                                        return;
                                    }

                                    VView.Rows.UpdateUI(updateAllProps: false);
                                });
                            });
                        }, allowRetryOnFailure: false, noCache: false);
                    }
                    else
                    {
                        // Local images resolve through GetFilePath, which drops any geo suffix.
                        image.Path = GetFilePath(firstCol);
                    }

                    row.Add(image);

                    var columnData = new VLabel
                    {
                        Flex = { WidthFn = () => ImageSize },
                        Text = displayColumns.Skip(1).Join("\n") ?? string.Empty,
                        FontColor = VirtualUI.S.Color_TextDark,
                        FontSize = ColumnTextSize,
                        Tapped = () =>
                        {
                            _info.RowIdx = rowItem.RepeatIndex;
                            Parent.JumpToTable(_info, TransitionAnimation.Right);
                        },
                    };

                    columns.Add(columnData);
                }

                VView.Rows.AddRange(new List<VVisualElement> { row, columns });
            }

            VView.UpdateUI(false);
        }
    }
}
