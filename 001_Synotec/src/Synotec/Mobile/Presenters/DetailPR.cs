/*
 * Shows a single data-source row as a list of detail lines. InitialiseModel takes a screen id and
 * a row key. ReloadInternal and OnResume both call Load, which fetches the data source when none
 * is cached and finds the row whose Value() equals the key. It then builds one VDetailLine per
 * layout control that is not a spacer or title bar, skipping controls whose visibility formula is
 * false. A tap maps the label's stored index back into _lineControls to pick an interaction.
 * Opening another screen subscribes to data-source update messages so this screen can reload, and
 * Dispose unsubscribes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.Accounts;
using System.IO;
using Synotec.Common.Utils;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using NRosa.Core.Model.Utils;
using NRosa.Core.Model;
using NRosa.Xpath;
using ServiceStack;
using static Synotec.Mobile.UI.VirtualUI;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Models;
using Synotec.Mobile.Workers;
using TinyMessenger;
using Synotec.Mobile.UI;


namespace Synotec.Mobile.Presenters  {
    /// <summary>
    /// Presenter that pairs a DetailScreen model with a DetailVPage; the row key, cached data
    /// source and matched row are shared by loading, formula evaluation and tap handling.
    /// </summary>
    public class DetailPR : ScreenPresenterBase<DetailScreen, DetailVPage>  {

        /// <summary>
        /// Key of the row to show, from the second init parameter; while null, ReloadInternal
        /// returns false and Load skips the data source and builds lines with no row.
        /// </summary>
        string _dsItemValue;
        /// <summary>
        /// Row matched to _dsItemValue, or null when no row matches; EvalBoolean then returns false
        /// and BackCompatLt435 skips column binds.
        /// </summary>
        RowData _dsItem;
        List<HeaderConfig> _dsHeaders;
        DataSource _dataSource;

        public bool IsLoaded { get; set; }

        /// <summary>
        /// Non-null only while subscribed, so SubscribeToMessengerHub adds each handler at most
        /// once however many screens are opened.
        /// </summary>
        TinyMessageSubscriptionToken _dsUpdateStartToken;
        TinyMessageSubscriptionToken _dsUpdateEndToken;

        public DetailPR() {
        }

        /// <summary>
        /// parameters[0] must be a Guid or the cast throws; a non-string parameters[1] becomes null
        /// through the as cast.
        /// </summary>
        protected override void InitialiseModel(object[] parameters) {
            base.InitialiseModel(parameters);
            Model = Screen.Get<DetailScreen>((Guid)parameters[0]);
            _dsItemValue = parameters[1] as string;
        }

        protected override void InitialisePage() {
            base.InitialisePage();
        }

        /// <summary>
        /// Clears the cached data source and row so that Load fetches and matches them again;
        /// OnResume does not clear them and reuses the cache. Only the exception message is logged,
        /// and busy is cleared whether or not Load throws.
        /// </summary>
        protected override bool ReloadInternal(bool callerIsBackground, bool force) {
            if (!base.ReloadInternal(callerIsBackground, force)) {
                return false;
            }
            if (_dsItemValue == null) {
                return false;
            }
            SetBusy(true, VirtualUI.T.Loading);
            try {
                _dataSource = null;
                _dsItem = null;
                Load();
            } catch (Exception ex) {
                AppConfig.Logger.Error(ex.Message);
            }
            SetBusy(false);
            return true;
        }

        /// <summary>
        /// Controls left after removing spacers and title bars; label indices refer to positions in
        /// this list, and HandleTapped reads it back, so it must stay unchanged between Load and a
        /// tap.
        /// </summary>
        List<DetailDesignControl> _lineControls;

        /// <summary>
        /// Reuses _dataSource and _dsItem when they are already set. If the fetch throws, a
        /// critical error is shown and the method returns before the page lines are touched.
        /// </summary>
        public void Load() {
            if (_dsItemValue != null && Model.DataSourceIds != null && Model.DataSourceIds.Count > 0) {
                var dsId = Model.DataSourceIds[0];

                if (_dataSource == null) {
                    try {
                        _dataSource = TransferScheduler.CheckAndDownloadDataSource(dsId);
                    } catch (Exception ex) {
                        AppConfig.Logger.Error(ex);
                        SetBusy(false);
                        ShowCriticalError(ex.Message);
                        return;
                    }
                    // Column binds come from the headers and must be computed before rows are
                    // loaded.
                    var binds = Model.GetDSColumnBinds(_dataSource.Headers);
                    _dataSource.LoadRows(binds);
                }

                if (_dsItem == null) {
                    // With duplicate keys the first matching row wins; no match leaves _dsItem
                    // null.
                    _dsItem = _dataSource.Rows.FirstOrDefault(w => w.Value() == _dsItemValue);
                }
                _dsHeaders = _dataSource.Headers;
            }

            // The page is rebuilt from scratch on every load, so repeated loads do not stack
            // lines.
            Page.Lines.Clear();
            _lineControls = Model.Layout.Controls.Where(c => c.Type != DetailDesignControlType.spacer && c.Type != DetailDesignControlType.titleBar).ToList();
            foreach (var control in _lineControls) {
                if (!string.IsNullOrEmpty(control.Visibility)) {
                    var isVisible = new RowFormula(control.Visibility, FormulaPlaceholderType.This, _dsHeaders).IsTrueForFormula(_dsItem, _dsHeaders);
                    if (!isVisible) {
                        continue;
                    }
                }

                // The index is the position in the filtered list, not among visible lines: with
                // controls A, B, C and B hidden, the lines carry indices 0 and 2, which still
                // resolve to A and C in HandleTapped.
                var index = _lineControls.IndexOf(control);
                var title = control.Label != null ? EvalText(control.Label) : String.Empty;
                // Without a label style, the title is drawn dark and bold.
                var titleStyle = control.LabelStyle ?? new ScreenDesignFontStyle() { Color = VirtualUI.S.Color_TextDark, Decor = ScreenDesignFontDecor.Bold };
                var rbTitle = control.RightBtn0 != null ? EvalText(control.RightBtn0.Title) : String.Empty;
                var rbTitleStyle = control.RightBtn0?.Style ?? new ScreenDesignFontStyle() { Color = VirtualUI.S.Color_TextDark };

                var line = new VDetailLine();
                line.Set(control.BgColor);

                if (SharedUtils.HasValue(title)) {
                    line.TitleLeft.Set(title, index: index);
                    line.TitleLeft.ApplyDesignStyle(titleStyle);
                }

                if (!ScreenUtils.IsEmptyIcon(control.DisplayIcon)) {
                    line.ThumbLeft.Set(control.DisplayIcon, 32);
                }

                if (SharedUtils.HasValue(rbTitle)) {
                    line.TitleRight.Set(rbTitle, index: index, excluded: false);
                    line.TitleRight.ApplyDesignStyle(rbTitleStyle);
                }

                // A right button's own interaction takes precedence, and the deprecated
                // interaction is the fallback when the button has none.
                var interaction = control.DeprecatedInteraction;

                if (control.RightBtn0 != null) {
                    interaction = control.RightBtn0.Interaction ?? interaction;
                    var bgColor = ColorUtils.NormaliseColorHex(control.RightBtn0.BgColor);
                    // Any normalised background other than white, compared ignoring case, counts
                    // as primary.
                    var isPrimary = bgColor != null && !SharedUtils.FastEqualsIgnoreCase(bgColor, "#FFFFFF");
                    // An icon or a coloured background turns the right title into a button: the
                    // plain right title is hidden, and the button is medium when primary and small
                    // otherwise.
                    if (!string.IsNullOrEmpty(control.RightBtn0.Icon) || isPrimary) {
                        line.TitleRight.Set(null, fontStyle: FontStyle.None, visibility: Visibility.Hidden);
                        line.RightBtn.ApplyDesign(control.RightBtn0, Size.Medium, index);
                        line.RightBtn.ApplyDesignStyle(rbTitleStyle);
                        line.RightBtn.Set(rbTitle, size: isPrimary ? Size.Medium : Size.Small, excluded: false);
                    }
                }


                // The handler is attached before the back-compat and image steps, and it captures
                // the label's text now, so text those steps set later is not what the tap passes
                // on.
                if (interaction != null && interaction.InteractionType != InteractionType.None) {
                    AssignTapHandler(line);
                }




                // Backwards compat before 4.3.5
                BackCompatLt435(control, line);


                // Image hyperlink
                rbTitle = line.TitleRight?.Text ?? line.RightBtn?.Text;
                // Prefers the right title's text and falls back to the button text; this is read
                // after BackCompatLt435, which may have filled the right title from a column.
                var imageUrl = SharedUtils.GetImageHyperlink(rbTitle);
                if (SharedUtils.HasValue(imageUrl)) {
                    // Both right-side elements are hidden so only the image shows for a hyperlink
                    // value.
                    line.RightBtn.Set(null, fontStyle: FontStyle.None, size: Size.Invalid, visibility: Visibility.Hidden);
                    line.TitleRight.Set(null, fontStyle: FontStyle.None, visibility: Visibility.Hidden);

                    // The path returned at once may be a placeholder; the callback runs later on
                    // the background worker and is ignored when the model or image has gone, or
                    // when the URI no longer matches this line's URL.
                    var path = FileLoader.RequestFilePath(imageUrl, (path, uri) => {
                        BgWorker?.Queue(() => {
                            if (Model == null || line?.Image == null) {
                                return;
                            }
                            if (imageUrl != uri) { // This is an old request for wrong URL
                                return;
                            }

                            SetImage(line, path);
                            if (Model == null || line?.Image == null) {
                                return;
                            }
                            line.Image.UpdateUI();
                        });
                    });
                    // Applies the immediate result, which may be a placeholder, until the callback
                    // replaces it.
                    SetImage(line, path);
                }

                Page.Lines.Add(line);
            }

            // Flags completion before redrawing the page and the navigation bar.
            IsLoaded = true;
            Page.UpdateUI();
            SetNavBar();
        }


        /// <summary>
        /// Resets all image sources and then sets exactly one: "FAILED" and "DOWNLOADING" map to
        /// system icons, a valid URL goes to Url, and anything else is used as a local file path.
        /// </summary>
        void SetImage(VDetailLine line, string path) {
            line.Image.Url = null;
            line.Image.Icon = null;
            line.Image.Path = null;
            line.Image.Excluded = false;
            if (path == "FAILED") {
                line.Image.Icon = SystemIcon.NotFound.ToString();
            } else if (path == "DOWNLOADING") {
                line.Image.Icon = SystemIcon.Loading.ToString();
            } else if (SharedUtils.IsValidUrl(path)) {
                line.Image.Url = path;
            } else {
                line.Image.Path = path;
            }
        }


        /// <summary>
        /// Applies only to controls without RightBtn0. Deprecated detail text goes to the right
        /// title, section headers get header styling, and when a row is loaded a deprecated column
        /// bind supplies the value.
        /// </summary>
        void BackCompatLt435(DetailDesignControl control, VDetailLine vline) {
            if (control.RightBtn0 != null)
                return;

            var title = control.DeprecatedDetailText != null ? control.DeprecatedDetailText.GetDefaultText() : String.Empty;
            if (SharedUtils.HasValue(title)) {
                vline.TitleRight.Set(title, excluded: false);
            }

            var isSectionHeader = control.Type == DetailDesignControlType.sectionHeader;
            if (isSectionHeader) {
                vline.TitleLeft.Text = control.Title != null ? control.Title.GetDefaultText() : String.Empty;
                vline.TitleLeft.FontColor = VirtualUI.S.Color_TextDark;
                vline.TitleLeft.FontSize = VirtualUI.S.FontSize_L;
                vline.TitleLeft.FontStyle = FontStyle.Bold;
                vline.BgColor = control.DeprecatedHeaderBackground;
                // Grouped style overrides the header background and text colour set just above.
                if (control.DeprecatedUseGroupedStyle) {
                    vline.TitleLeft.FontColor = "#F5F5F5";
                    vline.BgColor = VirtualUI.S.Color_TextDark;
                }
            }

            if (_dsItem == null)
                return;

            // A bind outside the header range gives -1 and leaves the line as it is.
            var bindIndex = _dataSource.GetColumnIndexIfInRange(control.DeprecatedDSColumnBind);
            if (bindIndex != -1) {
                // The right title is made visible even when the row holds fewer cells than the
                // bind index.
                vline.TitleRight.Set(String.Empty, excluded: false);

                // A row can have fewer cells than headers, so the index is checked against this
                // row's data.
                if (bindIndex < _dsItem.Data.Count) {
                    if (isSectionHeader) {
                        vline.TitleLeft.Text = _dsItem.Data[bindIndex];
                    } else {
                        vline.TitleRight.Text = _dsItem.Data[bindIndex];
                    }
                }

                // Formatting reads the right title, so for a section header it acts on the detail
                // text rather than the bound value moved to the left title.
                if (SharedUtils.HasValue(vline.TitleRight.Text) && !String.IsNullOrEmpty(control.Format)) {
                    var type = ItemDataType.String;
                    if (_dataSource != null) {
                        type = _dsHeaders[bindIndex].DataType;
                    }
                    if (type == ItemDataType.DateTime) {
                        var dt = DateHelper.ParseDateTime(vline.TitleRight.Text);
                        if (dt.HasValue) {
                            vline.TitleRight.Text = dt.Value.ToString(control.Format);
                        }
                    } else if (type == ItemDataType.Number) {
                        // Number example: "1234.5" with format "N2" gives "1,234.50" in an English
                        // culture.
                        var num = SharedUtils.ParseDoubleSafe(vline.TitleRight.Text);
                        vline.TitleRight.Text = num.ToString(control.Format, SharedUtils.CurrentCulture);
                    } else {
                        // A string is formatted only when the format has a {0 placeholder: "Qty:
                        // {0}" with "5" gives "Qty: 5".
                        if (control.Format.Contains("{0")) {
                            vline.TitleRight.Text = String.Format(control.Format, vline.TitleRight.Text);
                        }
                    }
                }
            }
        }

        protected override ScreenDesignControlBase GetNavBarDesign() {
            return Model.Layout.GetTitleBar();
        }

        /// <summary>
        /// An empty formula is true. Without a row key the base presenter evaluates it, and with a
        /// key but no matched row the result is false.
        /// </summary>
        protected override bool EvalBoolean(string formula) {
            if (String.IsNullOrEmpty(formula))
                return true;

            if (String.IsNullOrEmpty(_dsItemValue))
                return base.EvalBoolean(formula);

            if (_dsItem == null)
                return false;

            var rf = new RowFormula(formula, FormulaPlaceholderType.This, _dsHeaders);
            rf.Prepare();
            return rf.IsTrueForFormula(_dsItem, _dsHeaders);
        }

        /// <summary>
        /// Resolves the default-language text and substitutes row values; a null text yields an
        /// empty string.
        /// </summary>
        public string EvalText(ScreenDesignTranslationText stt) {
            if (stt == null)
                return String.Empty;

            return FormulaUtils.EvalText(EvalContext, stt.GetDefaultText(), _dsItem, _dsHeaders);
        }

        /// <summary>
        /// IsReady is false while loading. Load reuses the cached data, and only XPath errors are
        /// shown to the user, while other errors are just logged.
        /// </summary>
        public override void OnResume() {
            IsReady = false;

            base.OnResume();
            SetBusy(true, T.Loading);

            try {
                Load();
            } catch (Exception ex) {
                AppConfig.Logger.Error(ex.Message);
                if (ex is XPathException) {
                    ShowCriticalError(ex.Message, ex);
                }
            }

            SetBusy(false);
            Page.UpdateUI();
            IsReady = true;
        }

        /// <summary>
        /// Attaches to the first usable label, in the order right button, right title, left title.
        /// Index and text are copied into locals so the handler keeps the values from attachment
        /// time.
        /// </summary>
        public void AssignTapHandler(VDetailLine line) {
            VLabel label = null;
            if (!line.RightBtn.Excluded && line.RightBtn.Visible) {
                label = line.RightBtn;
            } else if (!line.TitleRight.Excluded && line.TitleRight.Visible) {
                label = line.TitleRight;
                // Screens last updated before this cutoff also colour the right title as a
                // hyperlink.
                if (new DateTime(2020, 10, 20) > Model.LastUpdated) { // Backwards compatibility pre-4.2.6
                    line.TitleRight.FontColor = VirtualUI.S.Color_Hyperlink;
                }
            } else if (line.TitleLeft.Visible) {
                label = line.TitleLeft;
            }
            if (label == null)
                return;

            var idx = label.Index;
            var text = label.Text;

            label.Tapped = () => HandleTapped(idx, text);
        }

        /// <summary>
        /// When RightBtn0 exists its interaction alone is used, and a null one makes the tap do
        /// nothing. The deprecated interaction is used only when there is no right button.
        /// </summary>
        public virtual void HandleTapped(int idx, string text) {
            var control = _lineControls[idx];

            ScreenDesignInteraction interaction = null;
            string interactValue = String.Empty;
            if (control.RightBtn0 != null) {
                interaction = control.RightBtn0.Interaction;
                interactValue = control.RightBtn0.Interaction?.InteractValue;
            } else if (control.DeprecatedInteraction != null) {
                interaction = control.DeprecatedInteraction;
                interactValue = control.DeprecatedInteraction.InteractValue;
                if (_dsItem != null) {
                    // A literal value has its row placeholders replaced; otherwise a bound column
                    // supplies the value.
                    if (!String.IsNullOrEmpty(control.DeprecatedInteraction.InteractValue)) {
                        var hasFormula = ScreenDesignUtils.OpensScreenWithFormulaParameter(control.DeprecatedInteraction);
                        interactValue = FormulaUtils.ReplaceWithRowValues(control.DeprecatedInteraction.InteractValue, _dsItem, _dsHeaders, FormulaPlaceholderType.This, hasFormula);
                    } else if (control.DeprecatedInteraction.InteractValueBind.HasValue) {
                        var bindIndex = control.DeprecatedInteraction.InteractValueBind.Value;
                        // A bind beyond this row's cells leaves the interact value as it is.
                        if (bindIndex < _dsItem.Data.Count) {
                            interactValue = _dsItem.Data[bindIndex];
                        }
                    }
                }
            }
            if (interaction == null)
                return;

            RunInteraction(interaction, interactValue, text);
        }

        /// <summary>
        /// Row placeholders are replaced only when a data source is loaded. A new interaction is
        /// returned, so the design's own interaction is never altered.
        /// </summary>
        protected override ScreenDesignInteraction PrepareInteraction(ScreenDesignInteraction interaction, string value) {
            if (!String.IsNullOrEmpty(value)) {
                var hasFormula = ScreenDesignUtils.OpensScreenWithFormulaParameter(interaction);
                if (_dataSource != null) {
                    value = FormulaUtils.ReplaceWithRowValues(value, _dsItem, _dsHeaders, FormulaPlaceholderType.This, hasFormula);
                }
            }
            var i = new ScreenDesignInteraction() { InteractionType = interaction.InteractionType, InteractScreen = interaction.InteractScreen, InteractValue = value };
            // Opening another screen starts listening for data-source updates, so this detail can
            // refresh while that screen edits the data.
            if (i.InteractionType == InteractionType.OpenScreen) {
                SubscribeToMessengerHub();
            }
            return i;
        }

        /// <summary>
        /// Needs a loaded data source; both handlers ignore messages about other data sources.
        /// </summary>
        private void SubscribeToMessengerHub() {
            if (_dataSource == null)
                return;

            if (_dsUpdateStartToken == null) {
                _dsUpdateStartToken = AppConfig.MessengerHub.Subscribe<DSUpdateStartMessage>(m => {
                    if (m.DataSourceId != _dataSource.Id)
                        return;

                    // Busy is cleared by the end handler, either directly or through the forced
                    // reload.
                    SetBusy(true, VirtualUI.T.Loading);
                });
            }
            if (_dsUpdateEndToken == null) {
                _dsUpdateEndToken = AppConfig.MessengerHub.Subscribe<DSUpdateEndMessage>(m => {
                    if (m.DataSourceId != _dataSource.Id)
                        return;

                    if (!String.IsNullOrWhiteSpace(m.ErrorMessage)) {
                        ShowAlert(VirtualUI.T.DataSourceUpdateError.FormatWith(m.ErrorMessage));
                    }

                    // Only a changed data source triggers a forced reload. An error alone just
                    // alerts, and the busy state set on start is cleared here when no reload runs.
                    if (m.DataSourceChanged) {
                        Reload(true, true);
                    } else {
                        SetBusy(false);
                    }
                });
            }
        }


        /// <summary>
        /// Clears the tokens so a later subscribe can register the handlers again.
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
        }

        /// <summary>
        /// Unsubscribes first so the hub no longer calls back into a disposed presenter.
        /// </summary>
        public override void Dispose() {
            UnSubscribeFromMessengerHub();
            
            base.Dispose();
        }
    }
}
