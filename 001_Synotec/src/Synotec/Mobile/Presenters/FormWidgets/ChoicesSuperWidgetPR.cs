/*
 * Presents a question whose answer is picked from a set of choices. It builds one of three
 * layouts: a drop-down picker, a checkbox list or option buttons, or a search box over a filtered
 * checkbox list. The choice depends on the appearance hint, the choice count against a threshold,
 * and whether barcode scanning is on. The picked choices live in _selectedChoices: ApplyAnswer
 * fills them from the model's answer and GetAnswer turns them back into answer data. FilterChoices
 * sorts, searches and caps the choices and passes them to UpdateChoicesUI, which redraws whichever
 * controls exist; every UI index points into FilteredChoices, and drop-down indexes are shifted by
 * one for its blank first entry. Filtering and saving run through background schedulers, and
 * RefreshWidget re-filters when filters, data or visibility change.
 */
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model;
using NRosa.Form.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.Utils;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model;
using NRosa.Form.Api;
using System;
using System.Collections.Generic;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages.FormWidgets;
using System.Text.RegularExpressions;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class ChoicesSuperWidgetPR : FormWidgetPresenter<ChoiceVWidget>, IGetsExternalData
    {
        /// <summary>
        /// Serves two purposes: it is the default for the acthreshold attribute, and it caps how
        /// many search matches FilterChoices shows. When more matches exist, the "more matches"
        /// message appears.
        /// </summary>
        private const int MAX_RESULTS_DISPLAY = 25;
        /// <summary>
        /// Delay before FilterChoices runs after the search text changes. It is also the save delay
        /// ItemSelected uses for taps on a multi-select list that is not collapsing.
        /// </summary>
        public const int FILTER_DELAY_MS = 500;

        /// <summary>
        /// Background colours for selected option buttons, matched to buttons by filtered position.
        /// For example, "a|b" colours the first two buttons, and any later button falls back to the
        /// default selected colour.
        /// </summary>
        public string[] OptionColors { get; set; }
        /// <summary>
        /// Background for unselected option buttons; when null, the default unselected colour is
        /// used.
        /// </summary>
        public string OptionBg { get; set; }

        /// <summary>
        /// True only while the constructor runs ApplyAnswer. RefreshWidget returns at once while it
        /// is set, so a refresh arriving during that load neither clears the selection nor
        /// re-filters.
        /// </summary>
        private bool _isLoadingAnswer;
        /// <summary>
        /// Lower-cased regex template taken from the acregex attribute. FilterChoices interpolates
        /// the search text into it and matches choices against the result instead of using plain
        /// substring matching.
        /// </summary>
        private string _optionalSearchRegex = string.Empty;
        /// <summary>
        /// When zero, or when the choice count is above it, CreateView drops the spinner and list
        /// appearances in favour of the search box. ShouldChangeUI applies the same test.
        /// </summary>
        private int _threshold;
        /// <summary>
        /// Set when FilterChoices is skipped because the widget is hidden. RefreshWidget checks it
        /// after a visibility change and runs the deferred filter once the widget shows.
        /// </summary>
        private bool _filterOnVisible;
        private bool _canBarcode;
        /// <summary>
        /// Read from the autoSelectSingle attribute. UpdateChoicesUI consults it only for designer
        /// revision 104 and above.
        /// </summary>
        private bool _autoSelectSingle;

        /// <summary>
        /// Current selection, held as choice objects compared with Contains. For single select
        /// ItemSelected clears it before adding, so it holds at most one entry there.
        /// </summary>
        private List<SelectChoice> _selectedChoices = new List<SelectChoice>();

        /// <summary>
        /// The filter scheduler runs FilterChoices. The save scheduler runs the answer save with a
        /// fixed set of flags. Both are driven through Schedule or ScheduleOrRunNow so that bursts
        /// of input collapse into later runs.
        /// </summary>
        private BackgroundScheduler _filterScheduler;
        private BackgroundScheduler _saveAnswerScheduler;

        /// <summary>
        /// Collapsing applies only when a checkbox list exists, the question is single select and
        /// the element carries a collapse attribute. After a pick, the list then shrinks to the
        /// selection plus any always-show option.
        /// </summary>
        public bool CollapseOptionsOnSelected => VView?.ChoiceList != null && !IsMultiSelect &&
            Model.FormElement.Attributes.ContainsKey("collapse");

        /// <summary>
        /// Control type 3 is treated as multi-select; every other type is handled as single select.
        /// </summary>
        public bool IsMultiSelect => Model?.ControlType == 3; 

        /// <summary>
        /// Cache for AlwaysShowOption. It is filled on first successful lookup and stays null while
        /// no choice matches, so a failed lookup is retried on each access.
        /// </summary>
        private SelectChoice _alwaysShowOption;
        public SelectChoice AlwaysShowOption
        {
            get
            {
                // The lookup runs only when nothing is cached and the question names an
                // always-show value; otherwise the cached value, or null, is returned.
                if (_alwaysShowOption == null && !string.IsNullOrEmpty(Model.Question.AlwaysShowValueAttr))
                {
                    var alwaysShowValue = Model.Question.AlwaysShowValueAttr;
                    if (_selectedChoices != null)
                    {
                        // Prefers the instance already in the selection. Later Contains checks and
                        // value comparisons then see the same object the selection holds.
                        foreach (var selectedChoice in _selectedChoices)
                        {
                            if (selectedChoice.Value() == alwaysShowValue)
                            {
                                _alwaysShowOption = selectedChoice;
                                break;
                            }
                        }
                    }

                    if (_alwaysShowOption != null)
                    {
                        return _alwaysShowOption;
                    }

                    // With no selected match, falls back to the first choice in the model whose
                    // value equals the always-show value.
                    foreach (var selectChoice in Model.SelectChoices)
                    {
                        if (selectChoice.Value() == alwaysShowValue)
                        {
                            _alwaysShowOption = selectChoice;
                            break;
                        }
                    }
                }

                return _alwaysShowOption;
            }
        }

        public bool IsWaitingForData { get; set; }
        public bool IsScannedText { get; set; }

        private RowSortOrder SortOrder { get; set; }

        /// <summary>
        /// ApplyAnswer runs before the attributes are read and before the schedulers exist. That
        /// works because it only calls ClearSelected without saving. _isLoadingAnswer brackets the
        /// call so RefreshWidget ignores anything triggered meanwhile.
        /// </summary>
        public ChoicesSuperWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            FilteredChoices = new List<SelectChoice>();
            _isLoadingAnswer = true;
            ApplyAnswer();
            _isLoadingAnswer = false;

            //Perf: probably better to change the threshold to calculated number based on font size. For now keep default at 25
            _threshold = Model.FormElement.GetAttributeValueInt("acthreshold", MAX_RESULTS_DISPLAY);
            _optionalSearchRegex = Model.FormElement.GetAttributeValue("acregex")?.ToLower();
            _canBarcode = Model.FormElement.GetAttributeValueBool("canbarcode");
            _autoSelectSingle = Model.FormElement.GetAttributeValueBool("autoSelectSingle");

            if (Model.FormElement.Attributes.ContainsKey("optionColors"))
            {
                // Splits the attribute on the pipe character. Each part is one button's selected
                // colour, in filtered order.
                OptionColors = Model.FormElement.Attributes["optionColors"].Split('|');
            }
            if (Model.FormElement.Attributes.ContainsKey("optionBg"))
            {
                OptionBg = Model.FormElement.Attributes["optionBg"];
            }

            // Defaults to no sort. In that case FilterChoices falls back to the data source's own
            // sort order, or to alphabetical titles.
            SortOrder = Model.FormElement.FromJsonAttribute<RowSortOrder>("sortOrder", new RowSortOrder {
                Type = RowSortType.None,
            });

            // Each scheduler wraps its action so repeated requests can be delayed, cancelled or
            // run immediately. The filter scheduler is cancelled in ItemSelected when a collapse
            // is about to redraw the list.
            _filterScheduler = Parent.BgWorker.GetScheduler(FilterChoices);
            // Every deferred save passes this fixed flag set. ClearSelected instead calls the save
            // directly with its own flags.
            _saveAnswerScheduler = Parent.BgWorker.GetScheduler(() => HandleAnswerChangedOnBgWorker(false, false, null, true, false, false));
        }

        /// <summary>
        /// The three branches build the same picker and differ only in placement and flex settings.
        /// SelectedIndex starts at -1, and GetPickerItems supplies a blank first item, so
        /// SelectionChanged index 0 clears the answer in ItemSelected.
        /// </summary>
        private void CreateSpinner()
        {
            if (base.DisplayType == WidgetDisplayType.FlowLayout)
            {
                VView.Add(new VPicker("DropDown")
                {
                    FontSize = _AnswerFontSize,
                    EnabledFn = IsEnabled,
                    SelectedIndex = -1,
                    ItemsFn = GetPickerItems,
                    SelectionChanged = (i, v) => ItemSelected(v),
                    CornerRadiusFn = (v) => ControlRadius(),

                    Flex =
                    {
                        AlignSelf = FlexAlign.Stretch,
                    },
                });
            }

            if (base.DisplayType == WidgetDisplayType.Vertical)
            {
                VView.Add(new VPicker("DropDown")
                {
                    FontSize = _AnswerFontSize,
                    EnabledFn = IsEnabled,
                    SelectedIndex = -1,
                    ItemsFn = GetPickerItems,
                    SelectionChanged = (i, v) => ItemSelected(v),
                    CornerRadiusFn = (v) => ControlRadius(),

                    Flex =
                    {
                        Width = 1,
                        AlignSelf = FlexAlign.End,
                    },
                });
            }

            if (base.DisplayType == WidgetDisplayType.Horizontal)
            {
                // The horizontal layout puts the picker in the header, right-aligned and sized to
                // AnswerWidth beside the question text.
                VView.HeaderLayout.Add(new VPicker("DropDown")
                {
                    FontSize = _AnswerFontSize,
                    EnabledFn = IsEnabled,
                    SelectedIndex = -1,
                    ItemsFn = GetPickerItems,
                    SelectionChanged = (i, v) => ItemSelected(v),
                    CornerRadiusFn = (v) => ControlRadius(),
                    TextAlign = Align.Right,

                    Flex =
                    {
                        AlignSelf = FlexAlign.End,
                        Width = AnswerWidth,
                        Margin = FlexExtensions.Left(4, 0, 0, 0),
                    },
                });
            }
        }

        /// <summary>
        /// FlowLayout and Vertical get a checkbox list in the body and return early. Horizontal
        /// instead sizes the question column and adds wrapping option buttons to the header.
        /// </summary>
        private void CreateListOfChoices()
        {
            if (base.DisplayType == WidgetDisplayType.FlowLayout)
            {
                VView.Add(new VLayout<VCheckBoxListItem>("ChoiceList")
                {
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                        AlignSelf = FlexAlign.Stretch,
                    },
                    CornerRadiusFn = (v) => ControlRadius(),
                });
                return;
            }

            if (base.DisplayType == WidgetDisplayType.Vertical)
            {
                var optionsVertWrap = new VLayout<VCheckBoxListItem>("ChoiceList")
                {
                    Flex =
                    {
                        Direction = FlexDirection.Column,
                    },
                    CornerRadiusFn = (v) => ControlRadius(),
                };

                VView.Add(optionsVertWrap);
                return;
            }

            // Hides the question column when none of its children are visible; a column with no
            // layout children still counts as visible.
            VView.QuestionLayout.VisibleFn = (v) => (v as VLayout)?.Children.Any(c => c.Visible) != false;
            // Shrink 0 keeps the question column from being squeezed by the option buttons beside
            // it.
            VView.QuestionLayout.Flex.Shrink = 0;

            // Arrays are used because SelfSize writes by ref, and a lambda cannot capture ref
            // locals. Allocating them once also avoids new storage on every width calculation.
            float[] titleSize = new float[2];
            float[] helpSize = new float[2];
            VView.QuestionLayout.Flex.WidthFn = () =>
            {
                VView.TitleText.SelfSize(ref titleSize[0], ref titleSize[1]);
                VView.HelpText.SelfSize(ref helpSize[0], ref helpSize[1]);
                // Example: on a 1000-wide non-wide screen the cap is 500. A title 620 wide and
                // help 300 wide give min(500, 620) = 500, plus the horizontal padding.
                float halfScreenWidth = (VirtualUI.D.IsWide ? 0.6F : 0.5F) * AppConfig.DeviceInfo.ScreenWidth;
                float neededWidth = Math.Max(titleSize[0], helpSize[0]);
                return Math.Min(halfScreenWidth, neededWidth) + VView.QuestionLayout.Flex.Padding.Horizontal();
            };

            var wrap = new VLayout<VButton>("OptionBtns")
            {
                Flex =
                {
                    Margin = FlexExtensions.TopBottom(4, 0, 0),
                    Justify = FlexAlign.End,
                    Wrap = FlexWrap.Wrap,
                    Width = 1F,
                },
            };
            // The option buttons go in the header next to the question column; SetOptionButtons
            // fills them later.
            VView.HeaderLayout.Add(wrap);
        }

        /// <summary>
        /// The corner radius functions use this so the search box and scan button round their
        /// bottom corners only when nothing is shown directly beneath them.
        /// </summary>
        private bool panelVisible => VView?.ChoiceList?.Visible == true || VView?.MoreInfo?.Visible == true;

        /// <summary>
        /// Builds the search layout for each display type. Every branch creates SearchBox,
        /// ChoiceList and MoreInfo, plus a scan button when barcode scanning is on.
        /// </summary>
        private void CreateAutoCompleteSearch()
        {
            if (base.DisplayType == WidgetDisplayType.FlowLayout)
            {
                var searchTextBox = new VTextBox("SearchBox")
                {
                    EnabledFn = IsEnabled,
                    Placeholder = (Model.PlaceholderText.HasValue()?Model.PlaceholderText: VirtualUI.T.Search),
                    TextChanged = (t) => _filterScheduler.Schedule(FILTER_DELAY_MS),
                    Flex =
                    {
                        AlignSelf = FlexAlign.Stretch,
                    },
                    CornerRadius = VirtualUI.S.CornersAll,
                };

                VView.Add(searchTextBox);

                if (_canBarcode)
                {
                    VView.Add(new VButton("BarcodeBtn") 
                    { 
                        BgColor = VirtualUI.S.Color_RedBtnBg,
                        Size = ButtonSize, 
                        EnabledFn = IsEnabled, 
                        Text = VirtualUI.T.Scan, 
                        Tapped = ScanTapped, 
                        CornerRadius = VirtualUI.S.CornersAll,
                        Flex =
                        {
                            Margin = FlexExtensions.AllButTop(5 , 0),
                            AlignSelf = FlexAlign.Stretch,
                        },

                    }); 
                }

                // Starts hidden; UpdateChoicesUI shows it only when there is a result-count or
                // no-results message.
                VView.Add(new VLabel("MoreInfo")
                {
                    Visible = false,
                    FontSize = VirtualUI.S.FontSize_S,
                    FontStyle = FontStyle.Bold,
                    TextAlign = Align.Middle,
                    BgColor = "#FFFFFF",
                    CornerRadius = VirtualUI.S.CornersAll,
                    Flex =
                    {
                        Margin = FlexExtensions.Top(VirtualUI.S.ControlMargin, 0, 0, 0),
                        Padding = FlexExtensions.TopBottom(8, 0, 0),
                    },
                });

                // The list hides itself while it holds no rows.
                VView.Add(new VLayout<VCheckBoxListItem>("ChoiceList")
                {
                    Flex ={
                        Direction = FlexDirection.Column,
                        Margin = FlexExtensions.Top(VirtualUI.S.ControlMargin, 0, 0, 0),
                        AlignSelf= FlexAlign.Stretch,
                    },
                    CornerRadiusFn = (v) => ControlRadius(),
                    VisibleFn = _ => VView.ChoiceList.Count > 0,
                });
            }

            if (base.DisplayType == WidgetDisplayType.Horizontal)
            {
                // In the horizontal layout the list sits in the body while the search box and scan
                // button go in the header.
                VView.Add(new VLayout<VCheckBoxListItem>("ChoiceList")
                {
                    Flex ={
                        Direction = FlexDirection.Column,
                        Margin = FlexExtensions.Top(VirtualUI.S.ControlMargin, 0, 0, 0),
                    },
                    CornerRadiusFn = (v) => ControlRadius(null, TransparentBackground, false),
                    VisibleFn = _ => VView.ChoiceList.Count > 0,
                });

                var searchTextBox = new VTextBox("SearchBox")
                {
                    EnabledFn = IsEnabled,
                    Placeholder = (Model.PlaceholderText.HasValue()?Model.PlaceholderText:VirtualUI.T.Search),
                    TextChanged = (t) => _filterScheduler.Schedule(FILTER_DELAY_MS),
                    Flex =
                    {
                        Grow = 1,
                        AlignSelf = FlexAlign.End,
                    },
                    CornerRadiusFn = (_) => ControlRadius(null, null, !_canBarcode, !panelVisible, !panelVisible && !_canBarcode),
                };
                searchTextBox.Flex.Margin = FlexExtensions.Top(10, 0, 0, 0);

                VView.HeaderLayout.Add(searchTextBox);

                if (_canBarcode)
                {
                    VView.HeaderLayout.Add(new VButton("BarcodeBtn")
                    {
                        BgColor = VirtualUI.S.Color_RedBtnBg,
                        Size = ButtonSize,
                        EnabledFn = IsEnabled,
                        Text = VirtualUI.T.Scan,
                        Tapped = ScanTapped,
                        CornerRadiusFn= (_) => new CornerRadius(VirtualUI.S.CornersRadiusSize, false, true, !panelVisible),
                        Flex =
                        {
                            Shrink = 0,
                            AlignSelf = FlexAlign.End,
                            MinHeightFn = () => searchTextBox.Flex.Frame[3],
                            Margin = FlexExtensions.All(0),
                        },
                    });
                }
                
                VView.Add(new VLabel("MoreInfo")
                {
                    Visible = false,
                    FontSize = VirtualUI.S.FontSize_S,
                    FontStyle = FontStyle.Bold,
                    TextAlign = Align.Middle,
                    BgColor = "#FFFFFF",
                    CornerRadiusFn = (v) => ControlRadius(null, TransparentBackground, false),
                    Flex =
                    {
                        Margin = FlexExtensions.Top(VirtualUI.S.ControlMargin, 0, 0, 0),
                        Padding = FlexExtensions.TopBottom(8, 0, 0),
                    },
                });
            }

            if (base.DisplayType == WidgetDisplayType.Vertical)
            {
                VView.Add(new VLayout<VCheckBoxListItem>("ChoiceList")
                {
                    Flex ={
                        Direction = FlexDirection.Column,
                        Margin = FlexExtensions.Top(VirtualUI.S.ControlMargin, 0, 0, 0),
                    },
                    CornerRadiusFn = (v) => ControlRadius(null, TransparentBackground, false),
                    VisibleFn = _ => VView.ChoiceList.Count > 0,
                });                

                // The vertical layout uses the autocomplete hint as its default placeholder
                // instead of the plain search text.
                var searchTextBox = new VTextBox("SearchBox")
                {
                    EnabledFn = IsEnabled,
                    Placeholder = (Model.PlaceholderText.HasValue()? Model.PlaceholderText:VirtualUI.T.AutoCompleteHint),
                    TextChanged = (t) => _filterScheduler.Schedule(FILTER_DELAY_MS),
                    Flex =
                    {
                        Grow = 1,
                        AlignSelf = FlexAlign.End,
                    },
                    CornerRadiusFn= (_)=> ControlRadius(null, null, null, !panelVisible, !panelVisible),
                };

                // Inserted at a fixed position rather than appended, so it does not land after the
                // ChoiceList added just before.
                VView.InsertAt(1, searchTextBox);

                if (_canBarcode)
                {
                    VView.HeaderLayout.Add(new VButton("BarcodeBtn")
                    {
                        BgColor = VirtualUI.S.Color_RedBtnBg,
                        Size = ButtonSize,
                        EnabledFn = IsEnabled,
                        Text = VirtualUI.T.ScanBarcode,
                        Tapped = ScanTapped,
                        CornerRadiusFn = (_)=> VirtualUI.S.CornersAll,
                        Flex =
                        {
                            Shrink = 0,
                            AlignSelf = FlexAlign.End,
                            MinHeightFn = () => searchTextBox.Flex.Frame[3],
                            Margin = FlexExtensions.All(10),
                        },
                    });
                }
                
                VView.Add(new VLabel("MoreInfo")
                {
                    Visible = false,
                    FontSize = VirtualUI.S.FontSize_S,
                    FontStyle = FontStyle.Bold,
                    TextAlign = Align.Middle,
                    BgColor = "#FFFFFF",
                    CornerRadiusFn = (v) => ControlRadius(null, TransparentBackground, false),
                    Flex =
                    {
                        Margin = FlexExtensions.Top(VirtualUI.S.ControlMargin, 0,0,0),
                        Padding = FlexExtensions.TopBottom(8, 0, 0),
                    },
                });
            }
        }

        /// <summary>
        /// Each control may have been placed in either the body or the header depending on display
        /// type, so each removal is tried against both containers before CreateView rebuilds.
        /// </summary>
        private void ClearView()
        {
            VView.Remove(VView.DropDown);
            VView.Remove(VView.SearchBox);
            VView.Remove(VView.ChoiceList);
            VView.Remove(VView.OptionBtns);
            VView.Remove(VView.MoreInfo);
            VView.HeaderLayout.Remove(VView.DropDown);
            VView.HeaderLayout.Remove(VView.ChoiceList);
            VView.HeaderLayout.Remove(VView.OptionBtns);
            VView.HeaderLayout.Remove(VView.MoreInfo);
            VView.HeaderLayout.Remove(VView.SearchBox);
            VView.HeaderLayout.Remove(VView.BarcodeBtn);
        }

        /// <summary>
        /// Appearance hints choose spinner or list, but a zero threshold, too many choices or
        /// barcode scanning forces the search layout. Example: hint "spinner" with 10 choices and
        /// threshold 25 gives a picker; with 30 choices it gives a search box.
        /// </summary>
        private void CreateView()
        {
            var showAsSpinner = Model.AppearanceHint != null && Model.AppearanceHint.Contains("spinner");
            var showAsList = Model.AppearanceHint != null && Model.AppearanceHint.Contains("choices");
            if (_threshold == 0 || Model.SelectChoices.Count > _threshold || _canBarcode)
            {
                showAsSpinner = false;
                showAsList = false;
            }

            if (showAsSpinner)
            {
                CreateSpinner();
                VView.UpdateUI(false);
                return;
            }

            if (showAsList)
            {
                CreateListOfChoices();
                VView.UpdateUI(false);
                return;
            }

            CreateAutoCompleteSearch();
            VView.UpdateUI(false);
        }

        /// <summary>
        /// The base runs first so VView exists. The controls are created next, and then the first
        /// filter runs synchronously to fill them.
        /// </summary>
        protected override void InitialiseView()
        {
            base.InitialiseView();
            CreateView();
            FilterChoices();
        }

        /// <summary>
        /// IsWaitingForData stays set until the scanner returns a code or navigation fails. On
        /// success IsScannedText is set, so the next UpdateChoicesUI may auto-select a single
        /// match.
        /// </summary>
        public void ScanTapped()
        {
            IsWaitingForData = true;
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.BarcodeCapture, new Action<string>(HandleBarCodeResult), BarcodeConfig.Default), (MethodResult result) =>
            {
                if (result.Failed)
                {
                    IsWaitingForData = false;
                    Parent.ShowAlert(VirtualUI.T.BarcodeScannerError);
                    return;
                }
                IsScannedText = true;
            });
        }

        /// <summary>
        /// A null code clears the waiting flag and does nothing else. Otherwise the code becomes
        /// the search text, and filtering runs now or is scheduled depending on whether the screen
        /// is being saved.
        /// </summary>
        public void HandleBarCodeResult(string scannedCode)
        {
            IsWaitingForData = false;
            if (scannedCode == null)
            {
                return;
            }
            VView.SearchBox.Text = scannedCode;
            _filterScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen);
        }

        /// <summary>
        /// Position of the first selected choice within FilteredChoices, or -1 when nothing is
        /// selected or the selection is not in the filtered list.
        /// </summary>
        private int GetSelectedIndex()
        {
            if (_selectedChoices.Count > 0)
            {
                return FilteredChoices.IndexOf(_selectedChoices[0]);
            }

            return -1;
        }

        public List<SelectChoice> FilteredChoices { get; set; }

        /// <summary>
        /// Builds picker rows with a blank row first. Example: filtered [A, B, C] with B selected
        /// gives GetSelectedIndex 1 and selectedIndex 2, so only the row for filteredIdx 1 (B) is
        /// marked selected.
        /// </summary>
        public List<VPickerItem> GetPickerItems(VPickerBase v)
        {
            List<VPickerItem> pickerItems = new List<VPickerItem>(FilteredChoices.Count + 1)
            {
                new VPickerItem
                {
                    // The blank row is marked selected exactly when nothing is selected.
                    Index = -1,
                    Text = string.Empty,
                    Selected = _selectedChoices.Count == 0
                }
            };
            int selectedIndex = GetSelectedIndex() + 1;

            for (int filteredIdx = 0; filteredIdx < FilteredChoices.Count; filteredIdx++)
            {
                pickerItems.Add(new VPickerItem
                {
                    Index = filteredIdx,
                    Text = Model.GetDisplayTextForChoice(FilteredChoices[filteredIdx], RowDisplayPosition.Title),
                    Selected = selectedIndex == filteredIdx + 1
                });
            }

            return pickerItems;
        }

        /// <summary>
        /// Reuses existing buttons by position and updates their text, style and action, creating
        /// buttons only for new positions. Surplus buttons are trimmed from the end afterwards.
        /// </summary>
        public void SetOptionButtons()
        {
            //Note: we need to RETAIN all existing items
            for (int filteredIdx = 0; filteredIdx < FilteredChoices.Count; filteredIdx++)
            {
                // Copied because the for variable is one shared variable. Capturing it directly
                // would make every button's tap see the final loop value.
                int idx = filteredIdx;
                VButton btn = VView.OptionBtns.Count > filteredIdx ? VView.OptionBtns[filteredIdx] : null;

                if (btn == null)
                {
                    btn = new VButton
                    {
                        Index = filteredIdx,
                        Flex =
                        {
                            Margin = FlexExtensions.All(2),
                            MinWidthFn = () => VirtualUI.D.IsWide ? 30 : 25,
                        }
                    };

                    VView.OptionBtns.Add(btn);
                }

                btn.Set(Model.GetDisplayTextForChoice(FilteredChoices[idx], RowDisplayPosition.Title), "#FFFFFF",
                    FontStyle.Bold,
                    DisplaySmall ? VirtualUI.S.FontSize_S : VirtualUI.S.FontSize_M, ButtonSize, null,
                    null, null, IsEnabled,
                    null, null, () => ItemSelected(idx));

                // Colours the button for this position from the current selection.
                SetSelectionUI(filteredIdx);
            }

            // Example: five existing buttons and three filtered choices remove the last two
            // buttons.
            while (VView.OptionBtns.Count > FilteredChoices.Count)
            {
                VView.OptionBtns.Remove(VView.OptionBtns[VView.OptionBtns.Count - 1]);
            }
        }

        /// <summary>
        /// Applies a selection state to whichever control exists: drop-down, option buttons or
        /// checkbox list. When selected is null, the state comes from whether _selectedChoices
        /// contains the choice at that filtered position.
        /// </summary>
        private void SetSelectionUI(int filteredChoiceIdx, bool? selected = null)
        {
            if(selected == null){
                selected = _selectedChoices.Contains(FilteredChoices[filteredChoiceIdx]);
            }

                if (VView.DropDown != null)
                {
                    // The drop-down is only moved when selecting; deselecting leaves SelectedIndex
                    // to the caller, as ClearSelected resets it to 0.
                    if (selected.IsTrue())
                {
                    // Offset by one for the blank first picker row.
                    VView.DropDown.SelectedIndex = filteredChoiceIdx + 1;
                }
            }
                else if (VView.OptionBtns != null)
                {
                    VButton optionBtn = VView.OptionBtns[filteredChoiceIdx];
                    // The font is reset to white first so the contrast check below starts from a
                    // known value.
                    optionBtn.FontColor = "#FFFFFF";

                    if (selected.IsTrue())
                    {
                        // Positions beyond the configured colours fall back to the default
                        // selected colour.
                        if (OptionColors != null && OptionColors.Length > filteredChoiceIdx)
                        {
                            optionBtn.BgColor = OptionColors[filteredChoiceIdx];
                        }
                        else
                        {
                            optionBtn.BgColor = VirtualUI.S.Color_GreenBtnBg;
                        }
                    }
                    else
                    {
                        if (OptionBg != null)
                        {
                            optionBtn.BgColor = OptionBg;
                        }
                        else
                        {
                            optionBtn.BgColor = VirtualUI.S.Color_UnSelectedBg;
                        }
                    }



                    //handle some scenario's of the color contracts
                    var parentColor = !VisibleColor(optionBtn.BgColor) ?
                        optionBtn.ParentWhere((parent) => VisibleColor(parent.BgColor))?.BgColor ?? "#FFFFFF" : optionBtn.BgColor;

                    // A visible background different from the white font is kept as is. Otherwise
                    // the font becomes black on a white effective background and white on any
                    // other. Example: a transparent button on a white parent gets black text.
                    if (VisibleColor(optionBtn.BgColor) && optionBtn.BgColor != optionBtn.FontColor)
                    {
                        return;
                    }
                    optionBtn.FontColor = parentColor == "#FFFFFF" ? "#000000" : "#FFFFFF";
                    
                }
                else if (VView.ChoiceList.Count > filteredChoiceIdx)
                {
                    // Only touches rows the list already holds, since the list may be rebuilt
                    // after selection changes.
                    VView.ChoiceList[filteredChoiceIdx].CheckBox.IsChecked = selected.IsTrue();
                }
        }


        /// <summary>
        /// Treats an empty or missing value and the literal "transparent" as no colour.
        /// </summary>
        private bool VisibleColor(string color)
        {
            return color.HasValue() && color != "transparent";
        }

        /// <summary>
        /// Replaces the contents of FilteredChoices in place, keeping the same list object, then
        /// redraws whichever control exists. Before redrawing it decides whether a lone remaining
        /// choice should be picked automatically.
        /// </summary>
        public void UpdateChoicesUI(List<SelectChoice> newChoices, string moreInfoText = null)
        {
            FilteredChoices.Clear();
            FilteredChoices.AddRange(newChoices);

            bool autoSelectOnly = false;
            // Older designer revisions auto-select when exactly one choice remains, nothing is
            // selected, the question has data source filters, and the search box is absent or
            // empty.
            if (Parent.Model.BaseConfig.DesignerRev < 104)
            {
                autoSelectOnly = newChoices.Count == 1 && _selectedChoices.Count == 0 && 
                    Model.HasDataSourceFilters && !(VView.SearchBox?.Text).HasValue();
            }
            else 
            {
                //exactly 1 choice, the widget attribute is true and at least 1 new choice. This will auto adv fw
                autoSelectOnly = _autoSelectSingle && newChoices.Count == 1 && _selectedChoices.Count == 0 &&
                    (Model.SelectChoices.Count == 1 || IsScannedText);
            }
            // The scan flag is consumed by this one update, so later filters do not auto-select on
            // its account.
            IsScannedText = false;

            if (VView.DropDown != null)
            {
                if (autoSelectOnly)
                {
                    //+1 due to the blank drop down item
                    ItemSelected(1, true);
                }

                // Syncs the picker to the selection, or to the blank row when nothing selected is
                // in the filtered list.
                VView.DropDown.SelectedIndex = GetSelectedIndex() + 1;
                VView.UpdateUI();
                return;
            }

            if (VView.OptionBtns != null)
            {
                SetOptionButtons();

                if (autoSelectOnly)
                {
                    // Option buttons have no blank entry, so the single choice is at index 0.
                    ItemSelected(0, true);
                }
                VView.UpdateUI();
                return;
            }

            if (autoSelectOnly)
            {
                //just in case a previous auto 
                ClearSelected(false);
                ItemSelected(0, true);
                if(CollapseOptionsOnSelected){
                    return;
                }
            }

            if (VView.MoreInfo != null)
            {
                VView.MoreInfo.Text = moreInfoText;
                VView.MoreInfo.Visible = VView.MoreInfo.Text.HasValue();
            }

            // Unlike option buttons, the checkbox list is rebuilt from scratch on every update.
            VView.ChoiceList?.Clear();
            for (int filteredIdx = 0; filteredIdx < FilteredChoices.Count; filteredIdx++)
            {
                VView.ChoiceList?.Add(GetChoicesListItem(filteredIdx));
            }

            VView.UpdateUI();
        }

        /// <summary>
        /// Toggles the choice at a UI index. For the drop-down, index 0 is the blank row and clears
        /// the answer, and other indexes shift down by one. Out-of-range indexes, and any call made
        /// while FilterChoices is running, are ignored.
        /// </summary>
        public void ItemSelected(int choiceIdx, bool isAutoSelect = false)
        {
            if (VView.DropDown != null)
            {
                if (choiceIdx == 0)
                {
                    ClearAnswer();
                    return;
                }

                //Because it's a spinner, the first item is just a blank label
                choiceIdx--;
            }

            if (choiceIdx < 0 || choiceIdx >= FilteredChoices.Count || _isFilteringChoices)
            {
                return;
            }

            // Before the first pick on a collapsing list, any pending filter is cancelled. The
            // collapse below redraws the list itself.
            if(CollapseOptionsOnSelected && _selectedChoices.Count == 0)
            {
                // Option is just selected but not saved yet
                _filterScheduler.Cancel();
            }

            // Save delay: 0 for auto-select, 100 ms for collapsing or single select, and
            // FILTER_DELAY_MS for multi-select. This lets several quick multi-select taps share
            // one save.
            var time = isAutoSelect ? 0 : CollapseOptionsOnSelected || !IsMultiSelect ? 100 : FILTER_DELAY_MS;

            try
            {
                var choice = FilteredChoices[choiceIdx];
                // Tapping a selected choice deselects it and saves. On a collapsing list it also
                // re-filters so the full set of choices returns.
                if (_selectedChoices.Contains(choice))
                {
                    _selectedChoices.Remove(choice);
                    SetSelectionUI(choiceIdx, false);
                    _saveAnswerScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen, time);
                    if (CollapseOptionsOnSelected)
                    {
                        _filterScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen, time);
                    }
                    return;
                }

                if (!IsMultiSelect)
                {
                    // For single select the previous choice is dropped without saving, since the
                    // save scheduled below covers the new state.
                    ClearSelected(false);
                }

                _selectedChoices.Add(choice);
                SetSelectionUI(choiceIdx, true);
                _saveAnswerScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen, time);
                // Collapses to the always-show option followed by the selection, skipping the
                // selection when its value equals the always-show value. Example: always-show X
                // and pick Y shows [X, Y]; picking X shows [X].
                if (CollapseOptionsOnSelected && _selectedChoices.Count > 0)
                {
                    var newChoices = new List<SelectChoice>();
                    if (AlwaysShowOption != null)
                    {
                        newChoices.Add(AlwaysShowOption);
                    }
                    if (AlwaysShowOption == null || AlwaysShowOption.Value() != _selectedChoices[0].Value())
                    {
                        newChoices.Add(_selectedChoices[0]);
                    }
                    UpdateChoicesUI(newChoices);
                }
            }
            catch (Exception e)
            {
                // Tags the exception with the form, question and index, and logs it without
                // rethrowing, so a failed pick does not escape the UI callback.
                e.Data["Form"] = Parent.Model.Id;
                e.Data["Question"] = Model.QuestionText;
                e.Data["ItemSelected"] = choiceIdx;

                AppConfig.Logger.Error(e, null, false, nameof(ItemSelected));
            }
        }

        /// <summary>
        /// True when the current presence of the search box differs from what the count, threshold
        /// and barcode setting now call for. Example: threshold 25 with 10 choices and an existing
        /// search box gives true, and RefreshWidget rebuilds the view.
        /// </summary>
        private bool ShouldChangeUI()
        {
            bool shouldShowSearchBox = _threshold == 0 || Model.SelectChoices.Count > _threshold || _canBarcode;
            return (VView.SearchBox != null) != shouldShowSearchBox;
        }

        /// <summary>
        /// Set for the duration of FilterChoices. ItemSelected ignores picks while it is true.
        /// </summary>
        private bool _isFilteringChoices;

        /// <summary>
        /// Computes the next filtered list and hands it to UpdateChoicesUI. Without a search box
        /// all choices are shown after sorting. With a search box only the always-show option, the
        /// current selection and up to MAX_RESULTS_DISPLAY matches are shown.
        /// </summary>
        private void FilterChoices()
        {
            if (Parent == null)
            {
                return;
            }

            // While hidden, filtering is deferred and flagged, unless the element is always
            // invisible, in which case it filters anyway.
            if (!IsVisible(VView) && !Model.mTreeElement.AlwaysInvisible)
            {
                _filterOnVisible = true;
                return;
            }
            _filterOnVisible = false;

            _isFilteringChoices = true;
            var filteredChoices = new List<SelectChoice>();
            var allChoices = Model.SelectChoices;

            // Message is a "x of y results" message indicator
            var noMatchesMessage = string.Empty;
            // The search text is lower-cased; an absent box or empty text gives an empty search.
            var searchText = VView.SearchBox?.Text.HasValue() == true ? VView.SearchBox.Text.ToLowerSafe() : string.Empty;

            // A collapsed list with a selection and no search box shows just the selected choices.
            if (VView.SearchBox == null && CollapseOptionsOnSelected && _selectedChoices.Count > 0)
            {
                foreach (var c in _selectedChoices)
                {
                    filteredChoices.Add(c);
                }
            }
            else {
                // If the search box is hidden, ignore the search query and take all matching
                // If the search box is visible, we don't show all matching
                if (VView.SearchBox == null)
                {
                    // Sort precedence: the widget's sortOrder attribute first, then the data
                    // source's sort order. Failing both, and only when not horizontal, without a
                    // checkbox list and with a data source, it orders alphabetically by title into
                    // a new list.
                    if (SortOrder.Type != RowSortType.None)
                    {
                        allChoices.FastSort(Model.Question.DataSource.GetHeaderConfigs(), new List<RowSortOrder>{SortOrder}, Model.Question.DataSource.GetDateFormat());
                    }
                    else if (Model.Question.DataSource?.SortOrder?.Count > 0)
                    {
                        allChoices.FastSort(Model.Question.DataSource.GetHeaderConfigs(), Model.Question.DataSource.SortOrder, Model.Question.DataSource.GetDateFormat());
                    }
                    else if (DisplayType != WidgetDisplayType.Horizontal && VView.ChoiceList == null && Model.Question.DataSource != null)
                    {
                        allChoices = allChoices.OrderBy(c => Model.GetDisplayTextForChoice(c, RowDisplayPosition.Title)).ToList();
                    }
                    // Without a search box every choice is shown, with no cap.
                    filteredChoices.AddRange(allChoices);
                }
                else
                {
                    noMatchesMessage = string.Empty;
                    if (SortOrder.Type != RowSortType.None)
                    {
                        allChoices.FastSort(Model.Question.DataSource.GetHeaderConfigs(), new List<RowSortOrder>{SortOrder}, Model.Question.DataSource.GetDateFormat());
                    }
                    else if (Model.Question.DataSource?.SortOrder?.Count > 0)
                    {
                        allChoices.FastSort(Model.Question.DataSource.GetHeaderConfigs(), Model.Question.DataSource.SortOrder, Model.Question.DataSource.GetDateFormat());
                    }
                    else if (DisplayType != WidgetDisplayType.Horizontal && VView.ChoiceList == null && Model.Question.DataSource != null)
                    {
                        allChoices = allChoices.OrderBy(c => Model.GetDisplayTextForChoice(c, RowDisplayPosition.Title)).ToList();
                    }

                    //if no matches, you can still see the always show option
                    if (AlwaysShowOption != null)
                    {
                        filteredChoices.Add(AlwaysShowOption);
                    }

                    // Show the currently selected choices at the top, even if it's not part of the matched set
                    foreach (var c in _selectedChoices)
                    {
                        if (AlwaysShowOption != null && c.Value() == AlwaysShowOption.Value())
                        {
                            continue;
                        }
                        filteredChoices.Add(c);
                    }

                    // With no search text, no matches are added, and the list holds only the
                    // always-show option and the selection.
                    if ((searchText.HasValue() && searchText.Length >= 1))
                    {
                        // Selected choices are compared by Index and excluded from matching, since
                        // they are already listed above.
                        List<int> selectedChoicesIdx = _selectedChoices.Select(sel => sel.Index).ToList();

                        List<SelectChoice> matchingChoices = new();

                        //optional regex
                        Regex regex = null;
                        if (_optionalSearchRegex.HasValue())
                        {
                            // The template is filled with the search terms. If that yields an
                            // empty pattern, plain substring matching is used instead.
                            string sregex = FormulaUtils.InterpolateWithTerms(this._optionalSearchRegex, searchText);
                            if (sregex.HasValue())
                            {
                                regex = new Regex(sregex, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                            }
                        }

                        // Stops once more than MAX_RESULTS_DISPLAY matches are collected.
                        // Gathering one extra, 26 for a cap of 25, is what lets the overflow
                        // message be detected below.
                        foreach (SelectChoice selectChoice in allChoices)
                        {
                            if (matchingChoices.Count > MAX_RESULTS_DISPLAY)
                            {
                                break;
                            }
                            if (!selectedChoicesIdx.Contains(selectChoice.Index))
                            {
                                //always show option
                                if (AlwaysShowOption != null && selectChoice.Value() == AlwaysShowOption.Value())
                                {
                                    continue;
                                }
                                
                                var barcode = string.Empty;
                                // The choice value is matched only when a scan button exists, so
                                // scanned codes can be found by value.
                                if (VView.BarcodeBtn != null)
                                {
                                    barcode = selectChoice.Value() ?? string.Empty;
                                }
                                var col1 = Model.GetDisplayTextForChoice(selectChoice, RowDisplayPosition.Title) ?? string.Empty;
                                var col2 = Model.GetDisplayTextForChoice(selectChoice, RowDisplayPosition.SubLeft) ?? string.Empty;

                                // Matches on value, title or sub-left text. Without a regex it
                                // uses case-insensitive substring tests; with one, any of the
                                // three fields matching the pattern counts.
                                if (regex == null ?
                                    (barcode.ContainsIgnoreCase(searchText) || col1.ContainsIgnoreCase(searchText) || col2.ContainsIgnoreCase(searchText))
                                    : (regex.IsMatch(barcode) || regex.IsMatch(col1) || regex.IsMatch(col2)))
                                {
                                    matchingChoices.Add(selectChoice);
                                }
                            }
                        }

                        if (matchingChoices.Count > 0)
                        {
                            // At most MAX_RESULTS_DISPLAY matches are added, even when one extra
                            // was collected.
                            for (int idx = 0; idx < Math.Min(MAX_RESULTS_DISPLAY, matchingChoices.Count); idx++)
                            {
                                filteredChoices.Add(matchingChoices[idx]);
                            }

                            if (matchingChoices.Count > MAX_RESULTS_DISPLAY)
                            {
                                noMatchesMessage = String.Format(VirtualUI.T.MoreMatches, MAX_RESULTS_DISPLAY);
                            }
                        }
                        else if (filteredChoices.Count == 0)
                        {
                            noMatchesMessage = String.Format(VirtualUI.T.NoResults, MAX_RESULTS_DISPLAY);
                        }
                    }

                    // A question with exactly one choice still shows it even when the search and
                    // selection produced nothing.
                    if (filteredChoices.Count == 0 && allChoices.Count == 1)
                    {
                        filteredChoices.Add(allChoices[0]);
                    }
                }
            }

            // Cleared before UpdateChoicesUI so that its auto-select call into ItemSelected is not
            // rejected by the filtering guard.
            _isFilteringChoices = false;
            UpdateChoicesUI(filteredChoices, noMatchesMessage);
        }

        /// <summary>
        /// Clears the selection and saves immediately.
        /// </summary>
        public override void ClearAnswer()
        {
            ClearSelected(true);
        }

        /// <summary>
        /// Unchecks the UI for each selected choice still in the filtered list, empties the
        /// selection and moves any picker to its blank row. When asked, it saves directly rather
        /// than through the scheduler, with inline validation unless skipInlineValidation is set.
        /// </summary>
        private void ClearSelected(bool saveAnswer, bool skipInlineValidation = false)
        {
            foreach (var selectedChoice in _selectedChoices)
            {
                var choiceIdx = FilteredChoices.IndexOf(selectedChoice);
                if (choiceIdx > -1)
                {
                    SetSelectionUI(choiceIdx, false);
                }
            }
            _selectedChoices.Clear();
            if(VView?.DropDown != null){
                VView.DropDown.SelectedIndex = 0;
            }

            if (saveAnswer)
            {
                HandleAnswerChangedOnBgWorker(true, false, !skipInlineValidation && ValidateConstraintsInline, true, Parent.IsSavingCurrentScreen, false);
            }
        }

        /// <summary>
        /// Orders the selection by the model's choice order when the model has choices, and
        /// otherwise keeps selection order. Returns null when nothing is selected, multi-select
        /// data for multi-select, and the first selection otherwise.
        /// </summary>
        public override IAnswerData GetAnswer()
        {
            List<SelectChoice> allChoices = Model.SelectChoices;
            IEnumerable<SelectChoice> selectedItems = allChoices.HasValues() ?
                allChoices.Where(c => _selectedChoices.Contains(c)) :
                _selectedChoices;

            var selectedValues = new List<Selection>();
            foreach (var choice in selectedItems.ToList())
            {
                selectedValues.Add(new Selection(choice));
            }
            if (selectedValues.Count > 0)
            {
                if (IsMultiSelect)
                {
                    return new SelectMultiData(selectedValues);
                }
                return new SelectOneData(selectedValues[0]);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the selection from the model's answer by matching choice values. Multi-select
        /// expects a list of selections and single select expects one selection. A null answer or
        /// an answer of any other shape leaves the selection empty.
        /// </summary>
        protected virtual void ApplyAnswer()
        {
            ClearSelected(false);
            if (Model.AnswerValue == null || Model.AnswerValue.Value == null)
            {
                return;
            }

            if (IsMultiSelect)
            {
                if (!(Model.AnswerValue.Value is List<Selection> selections))
                {
                    return;
                }
                foreach (var choice in Model.SelectChoices)
                {
                    foreach (var selection in selections)
                    {
                        if (choice.Value() == selection.GetValue())
                        {
                            // Skips choices whose value is already selected, so duplicate values
                            // in the answer or the choices add only one entry.
                            if (!_selectedChoices.Any(s => s.Value() == choice.Value()))
                            {
                                _selectedChoices.Add(choice);
                            }
                        }
                    }
                }
            }
            else
            {
                if (!(Model.AnswerValue.Value is Selection selection))
                {
                    return;
                }
                foreach (var choice in Model.SelectChoices)
                {
                    if (choice.Value() == selection.GetValue())
                    {
                        if (_selectedChoices.Any(s => s.Value() == choice.Value()))
                        {
                            break;
                        }
                        _selectedChoices.Add(choice);
                        // A single selection that carries no choice is linked to the matched
                        // choice.
                        if (selection.choice == null)
                        {
                            selection.AttachChoice(choice);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while the constructor is loading the answer. A filter change clears and saves
        /// the selection, rebuilds the view if the search box requirement flipped, and re-filters.
        /// A data change reapplies the answer and re-filters unless data changes are ignored.
        /// </summary>
        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            if (_isLoadingAnswer)
            {
                return;
            }

            if (changeFlag == FormElementStateChange.Filter)
            {
                // Inline validation is skipped because this clear comes from a filter change
                // rather than from user input.
                ClearSelected(saveAnswer: true, skipInlineValidation: true);
                if (ShouldChangeUI())
                {
                    ClearView();
                    CreateView();
                }
                _filterScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen);
            }
            else if (changeFlag == FormElementStateChange.Data)
            {
                if (IgnoreDataChange)
                {
                    return;
                }

                // this fires when data sources updates
                ApplyAnswer();
                _filterScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen);
            }
            else
            {
                // Visibility is captured before the base refresh so a hidden-to-visible change can
                // be detected. The deferred filter then runs after 5 ms.
                var cachedVisibility = IsVisible(VView);
                base.RefreshWidget(changeFlag);
                if (cachedVisibility != IsVisible(VView) && IsVisible(VView) && _filterOnVisible)
                {
                    _filterScheduler.ScheduleOrRunNow(Parent.IsSavingCurrentScreen, 5);
                }
            }
        }

        //----------------------------------------------------------------
        //Interaction

        public InteractionType Interaction
        {
            // No data source means no interaction.
            get
            {
                if (Model == null ||
                    Model.Question.DataSource == null)
                {
                    return InteractionType.None;
                }
                return Model.Question.DataSource.Interaction;
            }
        }

        /// <summary>
        /// Returns 0 when there is no model or no data source.
        /// </summary>
        public int InteractColumn
        {
            get
            {
                if (Model == null ||
                    Model.Question.DataSource == null)
                {
                    return 0;
                }

                return Model.Question.DataSource.InteractColumn;
            }
        }

        /// <summary>
        /// Without an interaction a label tap behaves like tapping the checkbox. Otherwise the data
        /// source's interaction for that row is opened; a non-null result is shown as an alert, and
        /// a null result sets SkipRefreshView on the parent.
        /// </summary>
        public virtual void ItemLabelTapped(object parameter)
        {
            if (Interaction == InteractionType.None)
            {
                ItemSelected((int)parameter);
                return;
            }

            var dataSource = Model.Question.DataSource;
            var choiceIdx = (int)parameter;
            if (VView.DropDown != null)
            {
                //Because it's a spinner, the first item is just a blank label
                choiceIdx--;
            }
            var item = FilteredChoices[choiceIdx];
            var title = Model.GetDisplayTextForChoice(item, RowDisplayPosition.Title);
            AppConfig.Navigation.NavigateInteractionAsync(dataSource.GetInteractionForRow(item), title, (result) =>
            {
                //for now any result is an error, in the future we could have additional states for other refresh behaviors
                if (result != null)
                {
                    Parent.ShowAlert(result);
                }
                else
                {
                    Parent.SkipRefreshView = true;
                }
            });
        }

        /// <summary>
        /// Builds one list row for a filtered index. The checkbox toggles selection, and each label
        /// either toggles it or runs the row interaction through ItemLabelTapped. Labels are set
        /// only when their text is non-empty.
        /// </summary>
        protected VCheckBoxListItem GetChoicesListItem(int choiceIdx)
        {
            var choice = FilteredChoices[choiceIdx];

            var option = new VCheckBoxListItem();
            // choiceIdx is a parameter, so each row's handlers keep their own index.
            option.CheckBox.Set(_selectedChoices.Contains(choice), choiceIdx, (b) => ItemSelected(choiceIdx), IsEnabled);

            var titleLeft = Model.GetDisplayTextForChoice(choice, RowDisplayPosition.Title);
            if (titleLeft.HasValue())
            {
                option.TitleLeft.Set(titleLeft, VirtualUI.S.Color_TextDark, null,
                    fontSize: _AnswerFontSize, null, IsEnabled,
                    tapped: () => this.ItemLabelTapped(choiceIdx));
            }

            var titleRight = Model.GetDisplayTextForChoice(choice, RowDisplayPosition.TitleRight);
            if (titleRight.HasValue())
            {
                option.TitleRight.Set(titleRight, VirtualUI.S.Color_TextDark, null, fontSize: _AnswerFontSize, null, IsEnabled, tapped: () => this.ItemLabelTapped(choiceIdx));
            }

            var subLeft = Model.GetDisplayTextForChoice(choice, RowDisplayPosition.SubLeft);
            if (subLeft.HasValue())
            {
                option.SubLeft.Set(subLeft, VirtualUI.S.Color_TextLight, null, fontSize: VirtualUI.S.FontSize_S, null, IsEnabled, tapped: () => this.ItemLabelTapped(choiceIdx));
            }

            var subRight = Model.GetDisplayTextForChoice(choice, RowDisplayPosition.SubRight);
            if (subRight.HasValue())
            {
                option.SubRight.Set(subRight, VirtualUI.S.Color_TextLight, null, fontSize: VirtualUI.S.FontSize_S, null, IsEnabled, tapped: () => this.ItemLabelTapped(choiceIdx));
            }

            var thumbUrl = Model.GetDisplayTextForChoice(choice, RowDisplayPosition.Thumb);
            if (thumbUrl.HasValue())
            {
                // Returns a path or status string at once and calls back when the file is ready.
                // The callback work is queued on the parent's background worker.
                string filePath = Workers.FileLoader.RequestFilePath(thumbUrl, (path, uri) =>
                {
                    Parent?.BgWorker.Queue(() =>
                    {
                        // Skips the update if the widget has lost its model or the row has no
                        // thumbnail by then.
                        if (this.Model == null || option?.Thumb == null)
                        {
                            return;
                        }

                        // Applies the result only when it answers this row's own thumbnail
                        // address.
                        if (thumbUrl != uri)
                        {
                            return;
                        }
                        SetImage(option.Thumb, path);
                        option.Thumb.UpdateUI();
                    });

                });
                // Shows the immediate result, such as a loading icon, until the callback replaces
                // it.
                SetImage(option.Thumb, filePath);
            }

            if (titleLeft.HasValue() || titleRight.HasValue())
            {
                // A title with no sub lines is centred vertically in the row.
                if (string.IsNullOrEmpty(subLeft) && string.IsNullOrEmpty(subRight))
                {
                    option.TitleContainer.Flex.AlignSelf = FlexAlign.Center;
                }
            }

            // With the "choices" appearance outside the horizontal layout, per-row styles from the
            // data source restyle the title and sub-left texts. This applies only where those
            // positions map to a header and a style exists.
            if (Model.AppearanceHint != null && Model.AppearanceHint.Contains("choices") && DisplayType != WidgetDisplayType.Horizontal)
            {
                if (Model.Question.DataSource is DataSource ds)
                {
                    int headerIdx;
                    ScreenDesignFontStyle style;

                    headerIdx = ds.GetHeaderIndexForDisplayAt(RowDisplayPosition.Title);
                    style = ds.GetStyleForRow(choice, headerIdx, null, false);
                    if (titleLeft.HasValue() && headerIdx > -1 && style != null)
                    {
                        option.TitleLeft.Set(titleLeft, style.Color ?? VirtualUI.S.Color_TextDark,
                            fontStyle: style != null ? style.ToVTextStyle() : FontStyle.Regular,
                            fontSize: style != null ? style.ToTextSize() : _AnswerFontSize,
                            null, IsEnabled);
                    }

                    headerIdx = ds.GetHeaderIndexForDisplayAt(RowDisplayPosition.SubLeft);
                    style = ds.GetStyleForRow(choice, headerIdx, null, false);
                    if (subLeft.HasValue() && headerIdx > -1 && style != null)
                    {
                        option.SubLeft.Set(subLeft, style.Color ?? VirtualUI.S.Color_TextLight,
                            fontStyle: style != null ? style.ToVTextStyle() : FontStyle.Regular,
                            fontSize: style != null ? style.ToTextSize() : VirtualUI.S.FontSize_S,
                            null, IsEnabled);
                    }
                }
            }

            option.ResolveExcludeds();
            return option;
        }

        /// <summary>
        /// Clears the URL, icon and path first so exactly one image source is set. "FAILED" and
        /// "DOWNLOADING" map to icons, a valid URL sets Url, and anything else is taken as a file
        /// path.
        /// </summary>
        void SetImage(VImage thumb, string path)
        {
            thumb.Url = null;
            thumb.Icon = null;
            thumb.Path = null;
            thumb.Excluded = false;
            if (path == "FAILED")
            {
                thumb.Icon = SystemIcon.NotFound.ToString();
                return;
            }
            if (path == "DOWNLOADING")
            {
                thumb.Icon = SystemIcon.Loading.ToString();
                return;
            }

            if (path.IsValidUrl())
            {
                thumb.Url = path;
                return;
            }

            thumb.Path = path;
        }

        /// <summary>
        /// Disposes and drops the filter scheduler before the base disposal, so later calls through
        /// the null-conditional operator do nothing.
        /// </summary>
        public override void Dispose()
        {
            _filterScheduler?.Dispose();
            _filterScheduler = null;
            base.Dispose();
        }
    }
}
