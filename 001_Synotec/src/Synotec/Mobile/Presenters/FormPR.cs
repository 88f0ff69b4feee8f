/*
 * Drives one form entry screen: it loads a form definition and its saved instance through the
 * controller held in _fc, turns the controller's current event into a view (start page, a page of
 * question widgets, the validation list or the end page) and moves the controller as the user
 * pages, swipes, taps buttons or returns from external capture screens. Navigation walks the
 * controller's event stream, and most walks jump back to a remembered index when they finish.
 * Widget presenters write answers into the controller, and FormSaveToDisk saves the entry on page
 * changes. Work that touches the controller is mostly queued on BgWorker, and a stack of TableInfo
 * entries tracks which repeated table rows the user has drilled into. Load must run before any
 * navigation, because nearly every member reads _fc.
 */
namespace Synotec.Mobile.Presenters
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Text;
    using Synotec.Common;
    using Synotec.Common.ServiceModel.Screens;
    using Synotec.Common.Utils;
    using Synotec.Mobile.Abstraction;
    using Synotec.Mobile.Models;
    using Synotec.Mobile.Pages;
    using Synotec.Mobile.Pages.FormWidgets;
    using Synotec.Mobile.Presenters.FormWidgets;
    using Synotec.Mobile.UI;
    using Synotec.Mobile.Utils;
    using Synotec.Mobile.Workers;
    using NRosa.Core;
    using NRosa.Core.Model;
    using NRosa.Core.Model.Condition;
    using NRosa.Core.Model.Instance;
    using NRosa.Form.Api;
    using NRosa.Model.Xform;
    using NRosa.Xpath;
    using ServiceStack;
    using ServiceStack.Text;
    using ODKCollect.Logic;

    /// <summary>
    /// Implements IErrorContext through AddContextToExceptionData and IFormElementStateListener
    /// through the two FormElementStateChanged overloads. The listener is how relevance changes on
    /// registered tree elements reach the page tabs and the flow layouts.
    /// </summary>
    public class FormPR : ScreenPresenterBase<FormScreen, FormVPage>, IErrorContext, IFormElementStateListener
    {
        // Form controller events
        private const int EventBeginningOfForm = 0;
        /// <summary>
        /// These constants and EventBeginningOfForm above are compared against the codes returned
        /// by StepToNextEvent, StepToPreviousEvent, JumpToIndex and Event on the controller. The
        /// code only ever tests them with ==, never as a bit mask.
        /// </summary>
        private const int EventEndOfForm = 1;
        private const int EventPromptNewRepeat = 2;
        private const int EventQuestion = 4;
        private const int EventGroup = 8;
        private const int EventRepeat = 16;
        private const int EventRepeatJuncture = 32;

        // Question control types
        private const int ControlInput = 1;
        /// <summary>
        /// Compared against control types in CreateWidgetPR, GetRowsForTable, ValidateForm and
        /// SaveAnswerForWidget, to choose widget kinds and to recognise table questions.
        /// </summary>
        private const int ControlSelectOne = 2;
        private const int ControlSelectMulti = 3;
        private const int ControlImage = 10;
        private const int ControlTableData = 11;
        private const int ControlAudio = 12;
        private const int ControlVideo = 13;
        private const int ControlFile = 14;

        // Question data types
        private const int DataTypeText = 1;
        /// <summary>
        /// Compared against a prompt's DataType for input controls in CreateWidgetPR. Integer and
        /// long both map to IntegerWidgetPR.
        /// </summary>
        private const int DataTypeInteger = 2;
        private const int DataTypeDecimal = 3;
        private const int DataTypeDate = 4;
        private const int DataTypeTime = 5;
        private const int DataTypeDateTime = 6;
        private const int DataTypeGeoPoint = 10;
        private const int DataTypeBarcode = 11;
        private const int DataTypeLong = 13;

        // Results of saving to disk
        private const int SaveStatusSaved = 500;
        private const int SaveStatusError = 501;

        /// <summary>
        /// Row within a table page that SetCurrentView scrolls to after returning to a table. -1
        /// means no row, and a value past the last row is clamped to the last row. It is set when
        /// MovePreviousInternal or a tab jump returns to the table's page.
        /// </summary>
        private int _lastTableRowIdx = -1;

        /// <summary>
        /// Expressions are evaluated in the loaded form definition's context. Before a form is
        /// loaded, or after Dispose clears _fc, the base context is used instead.
        /// </summary>
        protected override EvaluationContext EvalContext => this._fc?.FormDef?.exprEvalContext ?? base.EvalContext;

        /// <summary>
        /// A lock used when updating the flow layout to ensure that only one thread is updating it at a time.
        /// </summary>
        private readonly object _flowLayoutLock = new object();

        /// <summary>
        /// A list of pending flow layout IDs that need to be updated.
        /// This is used to avoid updating the same flow layout multiple times in a single update cycle.
        /// </summary>
        private List<string> _pendingLayoutIds = new List<string>();

        /// <summary>
        /// The default value marks a new entry. InitFormEntry then creates the entry and stores its
        /// id here, so later loads of this presenter take the existing-entry path.
        /// </summary>
        private Guid _entryGuid;
        /// <summary>
        /// Key/value parameters passed in at start. A '_title' key overrides the form title, the
        /// whole list goes to the form loader, and the first entry is added to exception data.
        /// </summary>
        private List<KeyValue> _fieldParams;
        /// <summary>
        /// Title bar design cached by GetTitleBarDesign once the form definition exists. While it
        /// is set, GetNavBarDesign returns it without rebuilding.
        /// </summary>
        private FormDesignControl _titleBar;

        /// <summary>
        /// Controller over the loaded form, set by LoadNRosa and cleared in Dispose. Its current
        /// index is the position that navigation, validation and widget creation all read and move.
        /// </summary>
        private ODKCollect.Logic.FormController _fc;
        /// <summary>
        /// Path of remembered answers, used by LoadNRosa in place of the entry's own instance file.
        /// It is only set for new entries while the user has RememberAnswers on.
        /// </summary>
        private string _rememberedInstancePath;
        /// <summary>
        /// REST widgets with a default Event that were built during view creation. SetCurrentView
        /// runs each request and then empties the list.
        /// </summary>
        private List<RestWidgetPR> _onLoadRestWidgets;
        /// <summary>
        /// Data names taken from the ReloadDatanames of the last interaction that navigated away. A
        /// non-empty list makes ReloadOnReturn true and drives RecalculateFields.
        /// </summary>
        private List<string> _dataNamesToReload;
        /// <summary>
        /// Runs OnFlowLayoutSchedulerActionCalled whenever UpdateFlowLayout calls Schedule on it.
        /// </summary>
        private BackgroundScheduler _flowLayoutScheduler;
        /// <summary>
        /// Index of the first page shown when the start page is skipped. SetCurrentView hides
        /// Previous on that page, since there is no start page before it.
        /// </summary>
        private FormIndex _firstQuestionIndex;
        /// <summary>
        /// True when the screen opened with a fourth parameter set to true. In that mode answers
        /// are not saved, validation returns nothing, the delete-repeat button hides and the repeat
        /// dialog just moves on.
        /// </summary>
        private bool IsReadOnlyMode { get; set; }
        /// <summary>
        /// A '_title' field parameter wins over the model's name; with neither, the title is empty.
        /// </summary>
        private string FormTitle => this._fieldParams?.FirstOrDefault(kv => kv.Key == "_title")?.Val ?? Model?.Name ?? string.Empty;
        public bool IsHistoryMode { get; set; }
        public bool IsExistingEntry { get; private set; }
        /// <summary>
        /// History mode splits into view (read-only) and edit. View hides the upload buttons and
        /// leaves without asking; edit confirms before leaving without saving.
        /// </summary>
        public bool IsHistoryViewMode => this.IsHistoryMode && this.IsReadOnlyMode;
        public bool IsHistoryEditMode => this.IsHistoryMode && !this.IsReadOnlyMode;
        public bool ReloadOnReturn => this._dataNamesToReload.HasValues();
        /// <summary>
        /// Swiping is on only when the 'disablePageSwiping' attribute reads as false. SwipeLeft and
        /// SwipeRight return early otherwise.
        /// </summary>
        public bool PageSwipeEnabled => this._fc.FormDef.GetAttributeValueBool("disablePageSwiping") == false;

        /// <summary>
        /// Maximum content width for web forms. The value is NaN when the attribute is absent or
        /// not a number, and GenerateFormPageView assigns it either way.
        /// </summary>
        private float MaxPageWidth => this._fc?.FormDef?.GetAttributeValue("webFormMaxWidth")?.ToFloat(float.NaN) ?? float.NaN;

        // Keep track of the TableInfos for groups with repeats that have been visited
        public Stack<TableInfo> CurrentTableStack { get; set; } = new Stack<TableInfo>();

        /// <summary>
        /// Parameters arrive by position: [0] the entry id, or null for a new entry; [1] the
        /// FormScreen model; [2] optional field parameters; [3] an optional read-only flag. Any
        /// fourth parameter turns on history mode, so true opens history view and false opens
        /// history edit. A second parameter of another type leaves Model null, which Load then
        /// reports as a screen that could not be found.
        /// </summary>
        protected override void InitialiseModel(object[] parameters)
        {
            if (parameters[0] != null)
            {
                this._entryGuid = (Guid)parameters[0];
            }

            this.Model = parameters[1] as FormScreen;
            if (parameters.Length > 2)
            {
                this._fieldParams = parameters[2] as List<KeyValue>;
            }

            if (parameters.Length > 3)
            {
                this.IsReadOnlyMode = (bool)parameters[3];
                this.IsHistoryMode = true;
            }

            // Set here, before any form loads, and again in Load, both times from FormTitle.
            // GetTitleBarDesign copies Title into the title bar design.
            this.Title = this.FormTitle;

            // Initialize background scheduler for flow layout updates
            this._flowLayoutScheduler = this.BgWorker.GetScheduler(this.OnFlowLayoutSchedulerActionCalled, 50);
        }

        /// <summary>
        /// Under the lock, the pending list is swapped for a new one. Ids added while the views
        /// update go into the next run instead of being lost or handled twice. If an earlier run
        /// already took the list, it is empty here and the method returns.
        /// </summary>
        private void OnFlowLayoutSchedulerActionCalled()
        {
            List<string> idsToProcess;
            lock (this._flowLayoutLock)
            {
                if (this._pendingLayoutIds.Count == 0)
                {
                    return;
                }

                idsToProcess = this._pendingLayoutIds;
                this._pendingLayoutIds = new List<string>();
            }

            if (idsToProcess.Count == 0)
            {
                return;
            }

            // Only flow layouts that are direct children of the page host's inner layout are
            // updated. If there is no content host, or the content is not a FormWidgetHostVView,
            // the ids already taken are dropped.
            var host = this.Page.ContentHost?.Children[0] as FormWidgetHostVView;
            if (host == null)
            {
                return;
            }

            host.WidgetsInnerLayout.Children.OfType<VFlowLayout>()
                .Where(flowLayout => idsToProcess.Contains(flowLayout.FlowLayoutId))
                .ToList()
                .ForEach(layout =>
                {
                    layout.UpdateUI();
                });
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();
            FormVPage vp = this.Page;
            // The tab scroller shows only while SetPagesTab has built at least one tab.
            vp.TabScroller.VisibleFn = _ => vp.PagesTab.Count > 0;
        }

        /// <summary>
        /// IsReady stays false for the length of the resume. A first resume loads the form together
        /// with its view. A later resume, with the form already loaded, shows the current content
        /// again with a fade, unless SkipRefreshView asks to skip that once. Either way, an action
        /// left in _onNextResume runs once and is then cleared.
        /// </summary>
        public override void OnResume()
        {
            this.IsReady = false;
            if (!this.IsLoaded)
            {
                this.SetBusy(true, VirtualUI.T.Loading);
                this.Load(true);
                this.IsReady = true;
            }

            base.OnResume();
            this.Page.NavBar.UpdateUI();

            if (this.SkipRefreshView)
            {
                this.SkipRefreshView = false;
                this.IsReady = true;
                this._onNextResume?.Invoke();
                this._onNextResume = null;
                return;
            }

            if (!this.IsReady)
            {
                // Only reached when the form was already loaded before this resume, so the content
                // host already holds a view to show again.
                this.SetCurrentView(this.Page.ContentHost.Children[0] as VLayout, TransitionAnimation.Fade);
                this.IsReady = true;
            }

            this._onNextResume?.Invoke();
            this._onNextResume = null;
        }

        /// <summary>
        /// Queued on BgWorker. ReloadInternal reloads the form and returns to the same index; with
        /// reloadDataNames set it also recomputes the fields named by the last interaction.
        /// </summary>
        public void Reload(bool callerIsBackground, bool force, bool reloadDataNames)
        {
            this.BgWorker.Queue(() => this.ReloadInternal(callerIsBackground, force, reloadDataNames));
        }

        /// <summary>
        /// The base-class overload never recalculates data names.
        /// </summary>
        protected override bool ReloadInternal(bool callerIsBackground, bool force)
        {
            return this.ReloadInternal(callerIsBackground, force, false);
        }

        /// <summary>
        /// Returns false when the base refuses, when called from the background, or when saving or
        /// loading fails. The current answers are saved without constraint checks and the index is
        /// remembered before Load(false) rebuilds the controller. JumpTo then returns to that
        /// index, and its RefreshCurrentView clears the busy state.
        /// </summary>
        protected bool ReloadInternal(bool callerIsBackground, bool force, bool reloadDataNames)
        {
            if (!base.ReloadInternal(callerIsBackground, force))
            {
                return false;
            }

            if (callerIsBackground)
            {
                return false;
            }

            // Load runs InitFormEntry again, and that marks any entry that already has a stored id
            // as existing. The earlier value is put back afterwards, so a new entry still counts
            // as new if the user exits without saving and it gets deleted.
            var wasExistingEntry = this.IsExistingEntry;
            var currentIndex = this._fc.FormIndex;
            if (!this.SaveAnswersForCurrentScreen(false))
            {
                return false;
            }

            this.SetBusy(true, VirtualUI.T.Loading);
            if (!this.Load(false))
            {
                return false;
            }

            this.IsExistingEntry = wasExistingEntry;
            if (!reloadDataNames)
            {
                this.JumpTo(currentIndex, false, TransitionAnimation.Fade);
                return true;
            }

            // Recalculation moves the controller to the start of the form, so the jump back must
            // come after it. Any failure shows a critical error, and the names and the busy state
            // are cleared either way.
            try
            {
                this.RecalculateFields();
                this.JumpTo(currentIndex, false, TransitionAnimation.Fade);
            }
            catch (Exception ex)
            {
                this.ShowCriticalError(ex.Message.StripSynotecMentions(), ex);
            }
            finally
            {
                this._dataNamesToReload.Clear();
                this.SetBusy(false);
            }

            return true;
        }

        /// <summary>
        /// Walks the whole form and saves again the current answer of each named question, or of
        /// every question in a named group, so dependent calculations and relevance run again.
        /// Names that the walk did not reach are then resolved directly in the instance. The
        /// controller is left at the end of the form, and the caller jumps back afterwards.
        /// </summary>
        private void RecalculateFields()
        {
            if (!this._dataNamesToReload.HasValues())
            {
                return;
            }

            // Names are trimmed first: 'qty; price' split at ';' gives 'qty' and ' price', which
            // become 'qty' and 'price'. Only a single entry 'all', in any case, selects
            // everything.
            this._dataNamesToReload = this._dataNamesToReload.Select(s => s.Trim()).ToList();
            var reloadAll = this._dataNamesToReload.Count == 1 && this._dataNamesToReload.First().FastEqualsIgnoreCase("all", false);
            var reloadedDataNames = new List<string>();
            this._fc.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());
            int evt = -1;

            // Questions without a data source have their triggerables initialised for their tree
            // reference first. The current answer is then saved again with forceTrigger set and no
            // constraint check, which runs its dependants again.
            void RecalculatePrompt(FormEntryPrompt prompt)
            {
                if (prompt.Question.DataSource == null)
                {
                    this._fc.FormDef.InitializeTriggerables(prompt.mTreeElement.GetRef(), true);
                }

                this.SaveAnswer(prompt.AnswerValue, prompt.FormIndex, false, true, true, false);
            }

            // Steps through every event deeper than the group's own index and recalculates each
            // question. It then steps back once, so the outer loop's next step lands on the first
            // event after the group instead of skipping it.
            void RecalculateGroup()
            {
                var groupIndex = this._fc.FormIndex;
                evt = this._fc.StepToNextEvent(false);
                while (this._fc.FormIndex.GetDepth() > groupIndex.GetDepth())
                {
                    if (evt == EventQuestion)
                    {
                        RecalculatePrompt(this._fc.QuestionPrompt);
                    }

                    evt = this._fc.StepToNextEvent(false);
                }

                this._fc.StepToPreviousEvent();
            }

            while (evt != EventEndOfForm)
            {
                evt = this._fc.StepToNextEvent(false);
                if (evt == EventEndOfForm)
                {
                    break;
                }

                // Data names are compared ignoring case, both for groups here and for questions
                // below.
                if (evt == EventGroup && (reloadAll || this._dataNamesToReload.Contains(this._fc.CaptionPrompt.DataName, StringComparer.OrdinalIgnoreCase)))
                {
                    RecalculateGroup();
                    reloadedDataNames.Add(this._fc.CaptionPrompt.DataName);
                    continue;
                }

                if (evt == EventQuestion && (reloadAll || this._dataNamesToReload.Contains(this._fc.QuestionPrompt.DataName, StringComparer.OrdinalIgnoreCase)))
                {
                    RecalculatePrompt(this._fc.QuestionPrompt);
                    reloadedDataNames.Add(this._fc.CaptionPrompt.DataName);
                }
            }

            // Names the walk did not mark as reloaded are handled from the instance. For example,
            // with names 'a' and 'b' where the walk reloaded 'a', only 'b' is handled here. Names
            // with no reference are skipped; for the others, triggerables are initialised and the
            // stored value is set again with all triggers.
            foreach (var dataName in this._dataNamesToReload.Where(d => !reloadedDataNames.Any(r => r.FastEqualsIgnoreCase(d, false))))
            {
                TreeReference reference = this._fc.FormDef.Instance.GetRefForDataName(dataName);
                if (reference == null)
                {
                    continue;
                }

                this._fc.FormDef.InitializeTriggerablesForDataName(dataName, true);
                // A reference that is not ambiguous names one node. An ambiguous one lies inside a
                // repeat: parentRef names the repeated node and grandParentRef its container. Each
                // repeat instance's first child with that name, where present, gets its value set
                // again.
                if (!reference.IsAmbiguous())
                {
                    TreeElement element = this._fc.FormDef.Instance.ResolveReference(reference);
                    this._fc.FormDef.SetAnswerAndTriggerAll(element.GetValue(), reference, element, true);
                }
                else
                {
                    TreeReference parentRef = reference.GetParentRef();
                    TreeReference grandParentRef = parentRef.GetParentRef();
                    foreach (TreeElement repeat in this._fc.FormDef.Instance.ResolveReference(grandParentRef).GetChildrenWithName(parentRef.GetNameLast()))
                    {
                        TreeElement child = repeat.GetChild(dataName, 0);
                        if (child != null)
                        {
                            this._fc.FormDef.SetAnswerAndTriggerAll(child.GetValue(), child.GetRef(), child, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the title bar from four optional button designs stored as JSON attributes on the
        /// form definition. Each non-empty visibility expression then has its single- and
        /// double-quote escapes removed, because LoadNRosa passes these expressions to
        /// XPathConditional.
        /// </summary>
        private FormDesignControl GetTitleBarDesign()
        {
            var titleBar = new FormDesignControl()
            {
                Title = new ScreenDesignTranslationText(this.Title),
                TitleLeftBtn0 = this._fc?.FormDef?.FromJsonAttribute<ScreenDesignButton>("titleLeftBtn0"),
                TitleLeftBtn1 = this._fc?.FormDef?.FromJsonAttribute<ScreenDesignButton>("titleLeftBtn1"),
                TitleRightBtn0 = this._fc?.FormDef?.FromJsonAttribute<ScreenDesignButton>("titleRightBtn0"),
                TitleRightBtn1 = this._fc?.FormDef?.FromJsonAttribute<ScreenDesignButton>("titleRightBtn1"),
            };

            if (titleBar?.TitleLeftBtn0?.Visibility.HasValue() ?? false)
            {
                titleBar.TitleLeftBtn0.Visibility = titleBar.TitleLeftBtn0.Visibility.Unescape(StringEscapeType.SingleQuote).Unescape(StringEscapeType.DoubleQuote);
            }

            if (titleBar?.TitleLeftBtn1?.Visibility.HasValue() ?? false)
            {
                titleBar.TitleLeftBtn1.Visibility = titleBar.TitleLeftBtn1.Visibility.Unescape(StringEscapeType.SingleQuote).Unescape(StringEscapeType.DoubleQuote);
            }

            if (titleBar?.TitleRightBtn0?.Visibility.HasValue() ?? false)
            {
                titleBar.TitleRightBtn0.Visibility = titleBar.TitleRightBtn0.Visibility.Unescape(StringEscapeType.SingleQuote).Unescape(StringEscapeType.DoubleQuote);
            }

            if (titleBar?.TitleRightBtn1?.Visibility.HasValue() ?? false)
            {
                titleBar.TitleRightBtn1.Visibility = titleBar.TitleRightBtn1.Visibility.Unescape(StringEscapeType.SingleQuote).Unescape(StringEscapeType.DoubleQuote);
            }

            // Only keep the design once the form definition is loaded
            if (this._fc?.FormDef == null)
            {
                return titleBar;
            }

            this._titleBar = titleBar;
            return this._titleBar;
        }

        /// <summary>
        /// Builds the design on first use. Until a form definition is loaded, every call builds a
        /// fresh design.
        /// </summary>
        protected override ScreenDesignControlBase GetNavBarDesign()
        {
            if (this._titleBar != null)
            {
                return this._titleBar;
            }

            return this.GetTitleBarDesign();
        }

        /// <summary>
        /// A null or empty formula counts as true. Any evaluation error is logged and counts as
        /// false.
        /// </summary>
        protected override bool EvalBoolean(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return true;
            }

            try
            {
                var evalContext = this.EvalContext;
                return new XPathConditional(formula)
                    .Eval(this._fc.Instance, evalContext);
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error("EvalExpressionBool", ex);

                return false;
            }
        }

        /// <summary>
        /// With the legacy title bar, the designed buttons are replaced by a bold Exit button on
        /// the left and previous/next arrows on the right. The indexes 0, 2 and 3 given to
        /// ApplyDesign match the ones NavBtnTapped maps back to buttons. Visibility for all four
        /// buttons is then set by showButton. LoadNRosa can also register this method as the action
        /// of title-button visibility conditions.
        /// </summary>
        protected override void SetNavBar()
        {
            // Hides a button that CanDisplayButton rejects. It also hides a jump to ':prev:' or
            // ':next:' while SetCurrentView has turned that direction off; every other interaction
            // stays visible.
            bool showButton(ScreenDesignButton btn)
            {
                if (!this.CanDisplayButton(btn))
                {
                    return false;
                }

                var interaction = btn.Interaction;
                if (interaction == null || interaction.InteractionType != InteractionType.JumpPage || interaction.InteractScreen.IsNullOrEmpty())
                {
                    return true;
                }

                if (!this.ShowPrevious && interaction.InteractScreen == ":prev:")
                {
                    return false;
                }

                if (!this.ShowNext && interaction.InteractScreen == ":next:")
                {
                    return false;
                }

                return true;
            }

            base.SetNavBar();
            if (UseLegacyTitleBar)
            {
                this._navLeft0 = new ScreenDesignButton
                {
                    Title = new ScreenDesignTranslationText("Exit"),
                    Icon = string.Empty,
                    Style = new ScreenDesignFontStyle
                    {
                        Color = AppConfig.CurrentTitleTextColor,
                        Decor = ScreenDesignFontDecor.Bold,
                    },
                    Interaction = new ScreenDesignInteraction
                    {
                        InteractionType = InteractionType.ExitAllScreens,
                    },
                };

                this._navRight0 = new ScreenDesignButton
                {
                    Title = new ScreenDesignTranslationText(string.Empty),
                    Icon = SystemIcon.ArrowLeft.ToString(),
                    Style = ScreenDesignFontStyle.DefaultTitleBarButtonStyle(),
                    Interaction = new ScreenDesignInteraction
                    {
                        InteractionType = InteractionType.JumpPage,
                        InteractScreen = ":prev:",
                    },
                };

                this._navRight1 = new ScreenDesignButton
                {
                    Title = new ScreenDesignTranslationText(string.Empty),
                    Icon = SystemIcon.ArrowRight.ToString(),
                    Style = ScreenDesignFontStyle.DefaultTitleBarButtonStyle(),
                    Interaction = new ScreenDesignInteraction
                    {
                        InteractionType = InteractionType.JumpPage,
                        InteractScreen = ":next:",
                    },
                };

                Page.NavBar.LeftBtn0.ApplyDesign(this._navLeft0, Size.NavBar, 0);
                Page.NavBar.RightBtn0.ApplyDesign(this._navRight0, Size.NavBar, 2);
                Page.NavBar.RightBtn1.ApplyDesign(this._navRight1, Size.NavBar, 3);
            }

            Page.NavBar.LeftBtn0.Visible = showButton(this._navLeft0);
            Page.NavBar.LeftBtn1.Visible = showButton(this._navLeft1);
            Page.NavBar.RightBtn0.Visible = showButton(this._navRight0);
            Page.NavBar.RightBtn1.Visible = showButton(this._navRight1);
        }

        protected override void NavBackBtnTapped()
        {
            // The back action goes through the quit dialog instead of leaving directly.
            this.ShowQuitDialog();
        }

        /// <summary>
        /// Indexes 0 and 1 are the left buttons, 2 and 3 the right ones; other indexes are ignored.
        /// The interaction runs once BgWorker is idle. HandleInteractionInternal returns false only
        /// after catching an exception, and only then is the base handling used.
        /// </summary>
        protected override void NavBtnTapped(int btnIndex)
        {
            ScreenDesignButton btn = btnIndex switch
            {
                0 => this._navLeft0,
                1 => this._navLeft1,
                2 => this._navRight0,
                3 => this._navRight1,
                _ => null,
            };

            if (btn == null)
            {
                return;
            }

            this.BgWorker.QueueToRunWhenIdle(() =>
            {
                if (!this.HandleInteractionInternal(btn.Interaction, this._fc.FormIndex, null))
                {
                    base.NavBtnTapped(btnIndex);
                }
            });
        }

        /// <summary>
        /// Set by Load once the entry and form definition load without error. OnResume uses it so
        /// the form loads only once.
        /// </summary>
        public bool IsLoaded { get; protected set; }

        /// <summary>
        /// Checks that a model exists and that the user meets the required user type, then builds
        /// the entry and loads the form. Every failure becomes a critical error and a false result.
        /// With refreshView false it stops after loading and leaves the current view alone, which
        /// ReloadInternal relies on before jumping back.
        /// </summary>
        public bool Load(bool refreshView = true)
        {
            if (this.Model == null)
            {
                this.SetBusy(false);
                this.ShowCriticalError(VirtualUI.T.ScreenCouldNotBeFound);
                return false;
            }

            // Example: a UserTypeReqd of 3 with a user's UserType of 2 stops here. If either value
            // is missing, the check is skipped.
            if (this.Model.BaseConfig?.UserTypeReqd.HasValue ?? false)
            {
                if (AppConfig.User?.Config?.UserType.HasValue ?? false)
                {
                    if (AppConfig.User.Config.UserType.Value < this.Model.BaseConfig.UserTypeReqd.Value)
                    {
                        this.SetBusy(false);
                        this.ShowCriticalError(VirtualUI.T.UpgradeUserType);
                        return false;
                    }
                }
            }

            this.Title = this.FormTitle;

            if (this.Model.Config.LogUserLocation)
            {
                AppConfig.Geo.CaptureLocation(null);
            }

            string nRosaErrMsg;
            try
            {
                this.InitFormEntry();
                nRosaErrMsg = this.LoadNRosa();
            }
            catch (Exception e)
            {
                AppConfig.Logger.Error(e);
                nRosaErrMsg = e.Message;
            }

            // Load error messages are cut to 120 characters before display; view-building errors
            // below are cut to 200.
            if (nRosaErrMsg.HasValue())
            {
                this.SetBusy(false);
                nRosaErrMsg = nRosaErrMsg.Substring(0, Math.Min(nRosaErrMsg.Length, 120));
                this.ShowCriticalError(nRosaErrMsg);
                return false;
            }

            this.IsLoaded = true;

            if (!refreshView)
            {
                return true;
            }

            try
            {
                // The list has to exist before RefreshCurrentView, because CreateWidgetPR adds
                // REST widgets to it. SetCurrentView runs their requests once each page's view is
                // built.
                this._onLoadRestWidgets = new List<RestWidgetPR>();
                this.RefreshCurrentView();
            }
            catch (Exception e)
            {
                this.SetBusy(false);
                var errMsg = e.Message.Substring(0, Math.Min(e.Message.Length, 200));
                this.ShowCriticalError(errMsg);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns an empty string on success, and the loader's error message when the loader gives
        /// no controller. Exceptions propagate to Load. The XForms module is registered on every
        /// load, before the loader runs.
        /// </summary>
        private string LoadNRosa()
        {
            new XFormsModule().RegisterModule();

            var loader = new Synotec.Mobile.Workers.FormLoader();
            var filepath = this._rememberedInstancePath;
            if (filepath.IsEmpty())
            {
                filepath = this.FormEntry.InstanceXmlPath;
            }

            this._fc = loader.LoadForm(
                this.Model,
                filepath,
                this._fieldParams,
                this.FormEntry.Id,
                this.FormEntry.StepResults,
                this.IsReadOnlyMode,
                this.BgWorker
            );

            if (this._fc == null)
            {
                return loader.ErrorMessage;
            }

            // The controller starts in 'eng' and switches to the app language only when the form
            // lists that language.
            this._fc.Language = "eng";
            if (this._fc.Language != AppConfig.Language && this._fc.Languages != null && this._fc.Languages.Contains(AppConfig.Language))
            {
                this._fc.Language = AppConfig.Language;
            }

            // Builds and caches the title bar design now that FormDef exists.
            this.GetNavBarDesign();
            // From DesignerRev 105, each distinct visibility expression of the title buttons is
            // added once as a triggerable on the instance root, with SetNavBar as its action. The
            // nav bar is then re-evaluated through the form's own triggers.
            if (this.Model.BaseConfig.DesignerRev >= 105 && this._titleBar != null)
            {
                var ifs1 = new[]
                    {
                        this._titleBar.TitleLeftBtn0,
                        this._titleBar.TitleLeftBtn1,
                        this._titleBar.TitleRightBtn0,
                        this._titleBar.TitleRightBtn1,
                    }
                    .Where(b => b != null && b.Visibility.HasValue())
                    .Select(b => b.Visibility).Distinct();
                foreach (var ifs in ifs1)
                {
                    this._fc.FormDef.AddTriggerable(new ExternalCondition(new XPathConditional(ifs), this._fc.Instance.GetRoot().GetRef(), this.SetNavBar));
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// A default entry id starts a new entry. Otherwise the stored entry is fetched; if it is
        /// missing, the first task with an activity whose outcome is this entry gets ETag '0' and
        /// is updated. The transfer worker is then started if it is idle, and the method throws so
        /// that Load shows the missing-data message. The same throw happens when the form needs a
        /// printing template that is not on disk.
        /// </summary>
        private void InitFormEntry()
        {
            if (this._entryGuid == default)
            {
                // This is a new form start
                this.FormEntry = FormEntry.New(AppConfig.Provider.Id, this.Model);
                this._entryGuid = this.FormEntry.Id;
                if (AppConfig.User.RememberAnswers)
                {
                    this._rememberedInstancePath = this.Model.RememberedInstanceXmlPath;
                }
            }
            else
            {
                if (this.FormEntry == null)
                {
                    // An entry already held from an earlier load is reused instead of being
                    // fetched again.
                    this.FormEntry = FormEntry.Get(this._entryGuid);
                }

                if (this.FormEntry == null)
                {
                    var tasks = Task.GetTasks(true);
                    foreach (var task in tasks)
                    {
                        if (TaskActivity.GetActivities(task.Id).Any(a => a.OutcomeId == this._entryGuid))
                        {
                            task.ETag = "0";
                            task.Update();
                            break;
                        }
                    }

                    if (!TransferWorker.IsRunning)
                    {
                        TransferWorker.Start();
                    }

                    throw new MissingMemberException(VirtualUI.T.MissingDataMessage);
                }

                // StepResult is taken from the stored entry only on the first load, so a reload
                // keeps the step result already held in memory.
                if (!this.IsLoaded)
                {
                    this.StepResult = this.FormEntry.Result;
                }

                this.IsExistingEntry = true;
            }

            if (this.Model.HasPrintingTemplate)
            {
                if (!AppConfig.FileSystem.FileExists(this.Model.AppTemplatePath))
                {
                    if (!TransferWorker.IsRunning)
                    {
                        TransferWorker.Start();
                    }

                    throw new MissingMemberException(VirtualUI.T.MissingDataMessage);
                }
            }

            // Example: an entry started 40 days ago has its start time reset to now; one started
            // 10 days ago keeps its time.
            if (FormEntry.StartTime <= CoreTime.UtcNow.AddMonths(-1))
            {
                FormEntry.StartTime = CoreTime.UtcNow;
            }
        }

        /// <summary>
        /// Adds the form id, the entry id and, when present, the first field parameter in JSV form
        /// to the exception's data.
        /// </summary>
        public void AddContextToExceptionData(Exception e)
        {
            e.Data["FormId"] = this.Model == null ? "null" : this.Model.Id.ToString();
            e.Data["EntryId"] = this._entryGuid.ToString();
            if (this._fieldParams != null && this._fieldParams.Count > 0)
            {
                e.Data["FieldParams_0"] = this._fieldParams.FirstOrDefault()?.ToJsv() ?? string.Empty;
            }
        }

        public ODKCollect.Logic.FormController FormController => this._fc;

        public FormEntry FormEntry { get; private set; }

        public bool ShowPrevious { get; set; }

        public bool ShowNext { get; set; }

        public bool SkipRefreshView { get; set; } // for restoring state in onload

        /// <summary>
        /// The pages tab appears whenever the form definition has a 'pageTabEnabled' attribute,
        /// whatever its value.
        /// </summary>
        public bool ShowPagesTab
        {
            get
            {
                return this._fc != null && this._fc.FormDef.Attributes.ContainsKey("pageTabEnabled");
            }
        }

        /// <summary>
        /// When set, SetPagesTab stops adding tabs at the first group after the current-step
        /// question.
        /// </summary>
        public bool PageTabLimitToCurrentStep
        {
            get
            {
                return this._fc != null && this._fc.FormDef.Attributes.ContainsKey("pageTabLimitToCurrentStep");
            }
        }

        /// <summary>
        /// Validation can be switched off by attribute only while the model's status is Test.
        /// ValidateForm, ValidateAnswer, SaveAnswer and the page save all honour it.
        /// </summary>
        public bool DisableFormValidation
        {
            get
            {
                return this._fc != null && this._fc.FormDef.Attributes.ContainsKey("ignoreReqChecks") && this.Model.Status == ScreenStatus.Test;
            }
        }

        /// <summary>
        /// Falls back to 800 when there is no form or no 'imgResizeTo' attribute. 800 is also the
        /// fallback passed to ParseIntSafe.
        /// </summary>
        public int ImgResizeTo
        {
            get
            {
                if (this._fc == null || !this._fc.FormDef.Attributes.ContainsKey("imgResizeTo"))
                {
                    return 800;
                }

                return this._fc.FormDef.Attributes["imgResizeTo"].ParseIntSafe(800);
            }
        }

        #region Form Start View

        /// <summary>
        /// Start page with the title, the version, the current user's name and the entry's start
        /// and completion times. The history box shows only in history mode.
        /// </summary>
        protected FormStartVView GenerateStartView()
        {
            return new FormStartVView
            {
                FormName = { Text = this.Title },
                FormVersion = { Text = $"{VirtualUI.T.Version} {this.Model.VersionNo}" },
                HistoryBox = { VisibleFn = l => this.IsHistoryMode },
                CompletedBy = { Text = $"{AppConfig.User.FirstName} {AppConfig.User.LastName}" },
                StartedAt = { Text = this.FormEntry.StartTimeDisplay() },
                CompletedAt = { Text = this.FormEntry.CompleteTimeDisplay() },
            };
        }

        #endregion

        #region Form End View

        /// <summary>
        /// In history view the description says so and both upload buttons hide. When the model
        /// never uploads, the buttons read as save actions and the description is empty. The print
        /// variant shows only when the model has a printing template. Both buttons run
        /// UploadAndExit, and the second one also asks for the print redirect.
        /// </summary>
        protected FormEndVView GenerateEndView()
        {
            var isNoUpload = this.Model?.Config?.NoUpload ?? false;
            return new FormEndVView
            {
                EndDescription = { Text = this.IsHistoryViewMode ? VirtualUI.T.HistoryViewEndForm : isNoUpload ? string.Empty : VirtualUI.T.EndForm },
                UploadBtn =
                {
                    Text = isNoUpload ? VirtualUI.T.SaveChanges : VirtualUI.T.Upload,
                    Visible = !this.IsHistoryViewMode,
                    Tapped = () => this.UploadAndExit(),
                },
                UploadAndPrintBtn =
                {
                    Text = isNoUpload ? VirtualUI.T.SaveChangesAndPrint : VirtualUI.T.UploadAndPrint,
                    VisibleFn = b => !this.IsHistoryViewMode && (this.Model?.HasPrintingTemplate ?? false),
                    Tapped = () => this.UploadAndExit(true),
                },
            };
        }
        #endregion

        #region Validation Errors

        /// <summary>
        /// Set from ValidateForm results before GenerateValidationView runs. That view reads Count
        /// for its header and lists each entry.
        /// </summary>
        protected List<ValidationFail> InvalidFields { get; set; }

        /// <summary>
        /// Each row's View button captures its position. When tapped, it jumps to that field's
        /// index with validateOnLanding, so the page's constraint message shows on arrival. The
        /// bounds check guards against InvalidFields having been replaced by a later, shorter list.
        /// </summary>
        protected FormValidationVView GenerateValidationView()
        {
            var pg = new FormValidationVView();

            pg.Header.Set(
                bgColor: VirtualUI.S.Color_RedBtnBg);

            pg.Header.Thumb.Set(
                icon: SystemIcon.Stop.ToString(),
                iconTint: "#FFFFFF");

            pg.Header.TitleLeft.Set(
                text: string.Format(VirtualUI.T.Errors, this.InvalidFields?.Count ?? 0),
                fontColor: "#FFFFFF",
                fontStyle: FontStyle.Bold,
                fontSize: VirtualUI.S.FontSize_L);

            pg.Header.SubLeft.Set(
                text: VirtualUI.T.ErrorsHint,
                fontColor: "#FFFFFF");
            pg.Header.ResolveExcludeds();

            foreach (var field in this.InvalidFields)
            {
                int idx = this.InvalidFields.IndexOf(field);
                var btnItem = new VButtonListItem();
                btnItem.TitleLeft.Set(
                    text: field.QuestionText,
                    fontStyle: FontStyle.Bold);

                btnItem.SubLeft.Set(
                    text: field.ErrorMessage,
                    fontColor: "#808080",
                    fontSize: VirtualUI.S.FontSize_S);

                btnItem.Button.Set(
                    text: VirtualUI.T.View,
                    fontColor: "#FFFFFF",
                    fontStyle: FontStyle.Normal,
                    size: VirtualUI.D.IsTablet ? Size.Default : Size.Small,
                    bgColor: VirtualUI.S.Color_RedBtnBg);

                btnItem.Button.Index = idx;
                btnItem.Button.Tapped = () =>
                {
                    if (this.InvalidFields != null && this.InvalidFields.Count > idx)
                    {
                        var index = this.InvalidFields[idx].Index;
                        this.JumpTo(index, true, TransitionAnimation.Left);
                    }
                };

                btnItem.ResolveExcludeds();

                pg.InvalidList.Add(btnItem);
            }

            return pg;
        }

        #endregion

        #region Form Page View

        /// <summary>
        /// Widget presenters for the page on screen, rebuilt by CreateView through ResetWidgets.
        /// Navigation, saving, scrolling and external results all look widgets up here.
        /// </summary>
        public List<IFormWidgetPresenter> CurrentWidgets { get; set; }

        /// <summary>
        /// The header shows the group path and the delete-repeat button when either applies, styled
        /// from the controller's last group. Widgets go into the inner layout in order. A widget
        /// with a flow layout joins a VFlowLayout, and a new one starts whenever its LayoutId
        /// differs from the last flow layout's; widgets without a layout leave that tracking alone.
        /// Example: layouts X, none, X, Y put both X widgets in one flow layout ahead of the unlaid
        /// widget, then start a Y layout.
        /// </summary>
        protected FormWidgetHostVView GenerateFormPageView()
        {
            string groupName = this.GetGroupHeaderText();

            var view = new FormWidgetHostVView
            {
                Header =
                {
                    Title =
                    {
                        Text = groupName,
                        Visible = groupName.Length > 0,
                    },
                    DeleteRepeatBtn =
                    {
                        BgColor = VirtualUI.S.Color_RedBtnBg,
                        VisibleFn = this.GetDeleteRepeatVisible,
                        Tapped = this.ShowDeleteRepeatDialog,
                    },
                },
            };

            // The language picker is visible only with more than one translation and a web form
            // configuration. Choosing another translation sets it and reloads the form.
            view.Header.LanguagePicker.SelectedIndex = VirtualUI.T.GetTranslationNames().IndexOf(AppConfig.Settings.CurrentTranslation);
            view.Header.LanguagePicker.VisibleFn = v =>
            {
                var visible = VirtualUI.T.GetTranslationNames().Count > 1 && AppConfig.WebForm != null;
                return visible;
            };
            view.Header.LanguagePicker.ItemsFn = v =>
            {
                var items = new List<VPickerItem>();
                var i = 0;
                foreach (var val in VirtualUI.T.GetTranslationNames())
                {
                    items.Add(new VPickerItem()
                    {
                        Selected = val == AppConfig.Settings.CurrentTranslation,
                        Index = i++,
                        Text = val,
                    });
                }

                return items;
            };

            view.Header.LanguagePicker.SelectionChanged = (idx, sel) =>
            {
                // A selection of -1, or the translation already active, does nothing.
                if (sel > -1 && sel != VirtualUI.T.GetLanguageIndex())
                {
                    VirtualUI.T.SetTranslation(sel);
                    this.Reload(false, false);
                }
            };

            view.Header.Visible = view.Header.Title.Visible || view.Header.DeleteRepeatBtn.Visible;
            if (view.Header.Visible)
            {
                // LastGroup is read only when the header shows, and it supplies the header's label
                // style and background.
                var last = this.FormController.LastGroup;
                view.Header.Title.ApplyDesignStyle(last.LabelStyle, 0);
                view.Header.BgColor = last.BgColor;
            }

            if (AppConfig.WebForm != null)
            {
                // Web forms cap the content width from 'webFormMaxWidth' and centre the content.
                view.WidgetsInnerLayout.Flex.MaxWidth = this.MaxPageWidth;
                view.WidgetsInnerLayout.Flex.AlignSelf = FlexAlign.Center;
            }

            VFlowLayout lastFlowLayout = null;
            foreach (var widget in this.CurrentWidgets)
            {
                // Widgets outside a flow layout are added directly
                if (widget.Model.Question.FlowLayout == null)
                {
                    view.WidgetsInnerLayout.Add(widget.GetVWidget());
                }
                else
                {
                    // Registering as a state observer lets this question's relevance changes reach
                    // FormElementStateChanged, which refreshes its flow layout through
                    // UpdateFlowLayout.
                    this._fc.FormDef.Instance.GetElementForDataName(widget.Model.DataName)?.RegisterStateObserver(this);
                    if (widget.Model.Question.FlowLayout.LayoutId != lastFlowLayout?.FlowLayoutId) // Reset the lastFlowLayout if the LayoutId is different
                    {
                        lastFlowLayout = null;
                    }

                    if (widget.Model.Question.FlowLayout != null)
                    {
                        if (lastFlowLayout == null) // new flow layout so add it to the view
                        {
                            lastFlowLayout = new VFlowLayout(widget.Model.Question.FlowLayout)
                            {
                                Flex = { Margin = FlexExtensions.Top(10) },
                            };
                            view.WidgetsInnerLayout.Add(lastFlowLayout);
                        }

                        // Add the widget to the flow layout
                        lastFlowLayout.VisualElements.Add(widget.GetVWidget());
                    }
                }
            }

            return view;
        }

        /// <summary>
        /// May be called several times for the same layout before the scheduler runs. The id is
        /// kept once under the lock, and OnFlowLayoutSchedulerActionCalled then updates all pending
        /// layouts in one pass.
        /// </summary>
        public void UpdateFlowLayout(FlowLayoutInfo info)
        {
            lock (this._flowLayoutLock)
            {
                if (!this._pendingLayoutIds.Contains(info.LayoutId))
                {
                    this._pendingLayoutIds.Add(info.LayoutId);
                }
            }

            this._flowLayoutScheduler.Schedule();
        }

        /// <summary>
        /// Delete is offered only when the page is editable, the enclosing repeat group allows
        /// deletion, the page is a repeatable group and the repeat count is above the repeat
        /// minimum.
        /// </summary>
        public bool GetDeleteRepeatVisible(VVisualElement element = null)
        {
            // If in readonly, cant delete
            if (this.IsReadOnlyMode || this._fc.IsIndexReadonly(this._fc.FormIndex))
            {
                return false;
            }

            if (this._fc.LastRepeatGroup != null)
            {
                var group = this._fc.LastRepeatGroup.FormElement as GroupDef;
                if (group != null && group.DontAllowRepeatDelete)
                {
                    return false;
                }
            }

            return this.FormController.CurrentPageIsRepeatableGroup &&
                   this.HasExceededMinimumRepeats();
        }

        /// <summary>
        /// While tables are on the stack, the header shows the captions of the two bottom entries.
        /// A stack pushed A, B, C enumerates C, B, A; reversed this gives A, B, C, so the header is
        /// 'A &gt; B'. Otherwise it joins the long texts of the groups around the current index and
        /// stops at the current page's group.
        /// </summary>
        public string GetGroupHeaderText()
        {
            if (this.CurrentTableStack.Any())
            {
                return string.Join(" > ", this.CurrentTableStack.Reverse().Take(2).Select(t => t.Caption).ToArray());
            }

            var htmlString = new StringBuilder(string.Empty);
            foreach (var group in this._fc.GetGroupsForCurrentIndex())
            {
                // Multiplicity 0 prints as '#1'. Example: 'Site' followed by the second 'Visit'
                // repeat builds 'Site > Visit #2 > ', and cutting the last three characters gives
                // 'Site > Visit #2'.
                var repeats = group.Multiplicity + 1;
                var txt = group.LongText;
                if (txt.HasValue())
                {
                    htmlString.Append(txt);
                    if (group.HasRepeats && repeats > 0)
                    {
                        htmlString.Append(" #" + repeats.ToString());
                    }

                    htmlString.Append(" > ");
                }

                if (this.FormController.CurrentPage != null && group.FormElement.TextID == this.FormController.CurrentPage.TextID)
                {
                    break;
                }
            }

            if (htmlString.Length > 0)
            {
                return htmlString.ToString().Substring(0, htmlString.Length - 3);
            }

            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Step result restored from the entry on the first load and serialised back into it by
        /// SaveDataToDisk.
        /// </summary>
        public FormStepResult StepResult { get; set; }

        #region Navigation

        /// <summary>
        /// Names starting with ':' are navigation commands and run at once on the calling thread.
        /// Plain data names are searched for after BgWorker is idle, with the busy indicator on
        /// until the search ends. Errors from either path show as a critical error.
        /// </summary>
        public void JumpTo(string dataname, bool createNewRepeat)
        {
            if (dataname?.StartsWith(":") ?? false)
            {
                this.JumpToDataNameSafe(dataname, createNewRepeat);
                return;
            }

            this.SetBusy(true, VirtualUI.T.Loading);
            this.BgWorker.QueueToRunWhenIdle(() =>
            {
                try
                {
                    this.JumpToDataNameSafe(dataname, createNewRepeat);
                }
                finally
                {
                    this.SetBusy(false);
                }
            });
        }

        private void JumpToDataNameSafe(string dataname, bool createNewRepeat)
        {
            try
            {
                this.JumpToDataName(dataname, createNewRepeat);
            }
            catch (Exception ex)
            {
                this.ShowCriticalError(ex.Message.StripSynotecMentions(), ex);
            }
        }

        /// <summary>
        /// Handles ':prev:', ':start:', ':end:', ':next:', ':repnew:', ':repnext:' and ':repprev:'
        /// as commands; anything else is a data name searched for from the start of the form.
        /// Except for ':prev:', the page is saved first, with constraints unless it validates at
        /// the end of the form, and navigation stops if that save fails.
        /// </summary>
        private void JumpToDataName(string dataname, bool createNewRepeat)
        {
            var validateForm = this._fc.CurrentPage == null || this._fc.CurrentPage.ValidationMode != ValidationMode.EndOfForm;
            var currFormIndex = this._fc.FormIndex;
            int evt;
            if (dataname == ":prev:")
            {
                // ':prev:' pops the top table entry. MovePrevious then pops again if a table is
                // still on the stack, and returns to that table's page.
                this.CurrentTableStack.PopSafe(out TableInfo tipop);

                // A table page keeps its table on the stack so that moving back returns to it
                if (this._fc?.CurrentPage?.FormElement?.IsTableWidget == true)
                {
                    this.CurrentTableStack.PushSafe(tipop);
                }

                this.MovePrevious();
                return;
            }

            if (!this.SaveAnswersForCurrentScreen(validateForm))
            {
                return;
            }

            // ti is the table the user is currently inside. Only the commands that stay in that
            // table push it back.
            this.CurrentTableStack.PopSafe(out TableInfo ti);

            if (dataname.IsNullOrEmpty() || dataname == ":start:")
            {
                this.CurrentTableStack.Clear();
                this.JumpTo(FormIndex.CreateBeginningOfFormIndex(), false, TransitionAnimation.Left);
                return;
            }
            else if (dataname == ":end:")
            {
                this.CurrentTableStack.Clear();
                this.JumpTo(FormIndex.CreateEndOfFormIndex(), false, TransitionAnimation.Right);
                return;
            }
            else if (dataname == ":next:")
            {
                // ':next:' inside a table row that is not the last becomes ':repnext:'. Example:
                // RowCount 5 with RowIdx 2 moves to row 3. RowIdx 4, RowIdx -1 or no table at all
                // move to the next page instead.
                if (ti?.RowCount - 1 != ti?.RowIdx)
                {
                    if (ti?.RowIdx != -1)
                    {
                        this.CurrentTableStack.PushSafe(ti);
                        dataname = ":repnext:";
                    }
                    else
                    {
                        this.MoveNext();
                        return;
                    }
                }
                else
                {
                    this.MoveNext();
                    return;
                }
            }

            // ':repnew:' and ':repnext:' put the table back and step forward. At a new-repeat
            // prompt, HandleRepeatMinMax either adds a repeat below the minimum and moves into it,
            // or reports the maximum and the page returns to its start. Otherwise ':repnew:' adds
            // a repeat and ':repnext:' asks the user. For ':repnext:', reaching an existing repeat
            // advances the row index and moves into it. Reaching the end of the form returns to
            // the starting index.
            if (dataname == ":repnew:" || dataname == ":repnext:")
            {
                this.CurrentTableStack.PushSafe(ti);

                // Search to the next repeat juncture
                while ((evt = this._fc.StepToNextEvent(true)) != EventEndOfForm)
                {
                    if (evt == EventPromptNewRepeat)
                    {
                        var result = this.HandleRepeatMinMax(true);
                        if (result == RepeatMinMaxResult.NewRepeat)
                        {
                            this.MoveNext();
                        }
                        else if (result == RepeatMinMaxResult.None)
                        {
                            if (dataname == ":repnew:")
                            {
                                this.NewRepeat();
                                this.MoveNext();
                            }
                            else
                            {
                                this.ShowRepeatDialog(currFormIndex);
                            }
                        }
                        else
                        {
                            this.JumpTo(currFormIndex, false, TransitionAnimation.Fade);
                        }

                        return;
                    }

                    if (dataname == ":repnext:")
                    {
                        if (evt == EventRepeat)
                        {
                            if (ti != null)
                            {
                                ti.RowIdx++;
                            }

                            this.MoveNext();
                            return;
                        }
                    }
                }

                this.JumpTo(currFormIndex, false, TransitionAnimation.Fade);
                return;
            }
            else if (dataname == ":repprev:")
            {
                // ':repprev:' walks back while the controller stays in the same repeat group. The
                // first event whose repeat group index differs from the last one seen is the
                // previous instance, so the row index drops by one and that position is shown.
                // Leaving the repeat group returns to the start page, and with no repeat group at
                // all it returns without a view change.
                this.CurrentTableStack.PushSafe(ti);

                // Search to the prev repeat juncture
                if (this._fc.Event != EventBeginningOfForm)
                {
                    var at = this._fc.LastRepeatGroup;
                    if (at == null)
                    {
                        return;
                    }

                    evt = this._fc.StepToPreviousEvent();
                    while (evt != EventBeginningOfForm)
                    {
                        var rg = this._fc.LastRepeatGroup;
                        if (rg == null || rg.TextID != at.TextID)
                        {
                            this.JumpTo(currFormIndex, false, TransitionAnimation.Fade);
                            return;
                        }

                        if (!rg.FormIndex.Equals(at.FormIndex))
                        {
                            if (ti != null)
                            {
                                ti.RowIdx--;
                            }

                            this.JumpTo(this._fc.FormIndex, false, TransitionAnimation.Left);
                            return;
                        }

                        at = rg;
                        evt = this._fc.StepToPreviousEvent();
                    }

                    this.MoveNext();
                    return;
                }

                this.JumpTo(currFormIndex, false, TransitionAnimation.Fade);
                return;
            }

            // Before searching to that dataname, check if they are already there
            if (this._fc?.CurrentPage?.FormElement?.IsTableWidget == true)
            {
                // When exactly one entry remains, it is popped into ti. If the target is the
                // top-level page already shown, the view returns to the table's widget and scrolls
                // to its remembered row instead of searching.
                if (this.CurrentTableStack.Count == 1)
                {
                    this.CurrentTableStack.PopSafe(out ti);
                }

                if (this._fc.CurrentTopLevelPage?.DataName == dataname && ti != null)
                {
                    this._lastTableRowIdx = ti.RowIndexOnPage;
                    this.JumpTo(ti.Widget, false, TransitionAnimation.Left);
                    return;
                }
            }

            // From here the target is a plain data name, so table tracking is dropped.
            this.CurrentTableStack.Clear();

            // From here onwards we are going straight to a dataname
            this._fc.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());
            // Every event from the start is checked for a caption with this data name. A question
            // lands on its page, and a new-repeat prompt goes through the repeat minimum and
            // maximum. A repeat moves into it when createNewRepeat is false. When it is true the
            // match is set aside and the search goes on, so a later new-repeat prompt with the
            // same name adds an instance.
            bool found = false;
            var createNewRepeatDeferred = false;
            while (!found && (evt = this._fc.StepToNextEvent(true)) != EventEndOfForm)
            {
                var prompt = this._fc.CaptionPrompt;
                if (prompt != null && prompt.DataName == dataname)
                {
                    found = true;
                    if (evt == EventQuestion)
                    {
                        this._fc.JumpToIndex(this._fc.CurrentPage.FormIndex);
                        break;
                    }
                    else if (evt == EventPromptNewRepeat)
                    {
                        var result = this.HandleRepeatMinMax(true);
                        if (result == RepeatMinMaxResult.NewRepeat)
                        {
                            this.MoveNext();
                        }
                        else if (result == RepeatMinMaxResult.None)
                        {
                            this.NewRepeat();
                            this.MoveNext();
                        }
                        else
                        {
                            this.MovePrevious();
                        }

                        return;
                    }
                    else if (evt == EventRepeat)
                    {
                        if (!createNewRepeat)
                        {
                            this.MoveNext();
                            return;
                        }
                        else
                        {
                            createNewRepeatDeferred = true;
                        }
                    }

                    if (createNewRepeatDeferred)
                    {
                        found = false;
                    }
                }
            }

            // When nothing matches, the controller goes back to where it started before the view
            // refreshes.
            if (!found)
            {
                this._fc.JumpToIndex(currFormIndex);
            }

            this.RefreshCurrentView();
        }

        /// <summary>
        /// Landing on a question moves to its page's index and records the question's TextID, which
        /// SetCurrentView scrolls to. With validateOnLanding, the page is saved with constraints
        /// after it shows, so the first failing answer shows its message and the page scrolls to
        /// it.
        /// </summary>
        public void JumpTo(FormIndex index, bool validateOnLanding, TransitionAnimation animation)
        {
            try
            {
                if (this._fc.JumpToIndex(index) == EventQuestion)
                {
                    this.ScrollToTextID = this._fc.CaptionPrompt.TextID;
                    this._fc.JumpToIndex(this._fc.CurrentPage.FormIndex);
                }

                this.RefreshCurrentView(animation);

                if (validateOnLanding)
                {
                    this.SaveAnswersForCurrentScreen(true);
                }
            }
            catch (Exception ex)
            {
                this.ShowCriticalError(ex.Message.StripSynotecMentions(), ex);
            }
        }

        /// <summary>
        /// Pushes the table, then walks from its start counting repeat events until the count
        /// equals info.RowIdx; for example, RowIdx 1 matches the second repeat. A new-repeat prompt
        /// reached first goes through the min/max rules or adds a repeat. At the maximum, an alert
        /// shows and the controller returns without a view change. After a match the loop still
        /// steps once, so the view shows the event that follows the matched repeat.
        /// </summary>
        public void JumpToTable(TableInfo info, TransitionAnimation animation)
        {
            try
            {
                this.CurrentTableStack.PushSafe(info);

                var index = this._fc.FormIndex;
                int evt = this._fc.JumpToIndex(info.TableStart);

                var alreadyThere = false;
                int reason = 0;
                while (!alreadyThere && evt != EventEndOfForm)
                {
                    if (evt == EventPromptNewRepeat)
                    {
                        var result = this.HandleRepeatMinMax(true);
                        if (result == RepeatMinMaxResult.NewRepeat)
                        {
                            alreadyThere = true;
                        }
                        else if (result == RepeatMinMaxResult.None)
                        {
                            this.NewRepeat();
                            alreadyThere = true;
                        }
                        else
                        {
                            this.ShowAlert(VirtualUI.T.RepeatLimitHit);
                            this._fc.JumpToIndex(index);
                            return;
                        }
                    }

                    if (evt == EventRepeat)
                    {
                        if (info.RowIdx == reason++)
                        {
                            alreadyThere = true;
                        }
                    }

                    evt = this._fc.StepToNextEvent(true);
                }

                this.RefreshCurrentView(animation);
            }
            catch (Exception ex)
            {
                this.ShowCriticalError(ex.Message.StripSynotecMentions(), ex);
            }
        }

        /// <summary>
        /// Before adding, the top table's RowIdx is set to the current repeat count, which is the
        /// zero-based row the new repeat takes: with three rows it becomes 3.
        /// </summary>
        public void NewRepeat()
        {
            if (this.CurrentTableStack.Any())
            {
                this.CurrentTableStack.Peek().RowIdx = this._fc.LastRepeatCount;
            }

            this._fc.NewRepeat();
        }

        /// <summary>
        /// Collects one row per repeat page below the table index, stopping at the table's
        /// new-repeat prompt or at the end of the form, then restores the original index. An
        /// irrelevant table, or a table index that is itself the new-repeat prompt, yields no rows.
        /// </summary>
        public List<List<string>> GetRowsForTable(FormIndex tableIdx, int maxCols, bool isGallery = false)
        {
            var origIdx = this._fc.FormIndex;
            int evt = this._fc.JumpToIndex(tableIdx);
            var rows = new List<List<string>>();
            if (!this._fc.IsIndexRelevant(tableIdx) || evt == EventPromptNewRepeat)
            {
                this._fc.JumpToIndex(origIdx);
                return rows;
            }

            evt = this._fc.StepToNextEvent(true);
            while (evt != EventPromptNewRepeat && evt != EventEndOfForm)
            {
                FormEntryCaption caption = this._fc.CaptionPrompt;

                // From the caption, take only its question children for answer text
                if (evt == EventGroup && caption.IsPage)
                {
                    var columns = new List<string>();
                    var questions = this._fc.GetQuestionPrompts();
                    if (questions != null)
                    {
                        // A gallery's image answer goes first and counts towards maxCols. Example:
                        // maxCols 3 on a gallery row gives the image plus the first two display
                        // columns.
                        if (caption.IsGalleryWidget)
                        {
                            var galleryWidgetQuestion = questions
                                .FirstOrDefault(p => p.ControlType == ControlImage && p.AppearanceHint.FastEqualsIgnoreCase("gallery", false));
                            if (galleryWidgetQuestion != null)
                            {
                                columns.Add(galleryWidgetQuestion?.AnswerText ?? string.Empty);
                            }
                        }

                        for (int i = 0; i < questions.Length; i++)
                        {
                            FormEntryPrompt question = questions[i];
                            if (question.ControlType == ControlImage && question.AppearanceHint.FastEqualsIgnoreCase("gallery", false))
                            {
                                continue;
                            }

                            if (maxCols <= columns.Count)
                            {
                                // limit to the maxCols first columns for a plural row
                                break;
                            }

                            if (isGallery ? GalleryWidgetPR.IsDisplayColumn(question.FormElement as QuestionDef) : TableSectionWidgetPR.IsDisplayColumn(question.FormElement as QuestionDef)) // only displayable questions become table columns
                            {
                                try
                                {
                                    // An answer that fails to render as text leaves an empty cell,
                                    // so the later columns stay in their places.
                                    columns.Add(question.AnswerText ?? string.Empty);
                                }
                                catch (Exception ex) when (ex is NullReferenceException || ex is XPathException)
                                {
                                    columns.Add(string.Empty);
                                }
                            }
                        }

                        // Pages with no display columns add no row.
                        if (columns.Count > 0)
                        {
                            rows.Add(columns);
                        }
                    }
                }

                evt = this._fc.StepToNextEvent(true);
            }

            // restore
            this._fc.JumpToIndex(origIdx);

            return rows;
        }

        #endregion

        /// <summary>
        /// The handler always receives a result. It gets the first match formatted by
        /// ToLatLonString with a space separator, or null after an alert when there is no match or
        /// no result list.
        /// </summary>
        public void GeocodeAddress(string addressText, Action<string> resultHandler)
        {
            this.SetBusy(true, VirtualUI.T.FindAddressCoords);

            AppConfig.Geo.Geocode(this.Context, addressText, r =>
            {
                this.SetBusy(false);

                string coords = r is not { Count: > 0 } ? null : r[0].ToLatLonString(' ');

                if (coords == null)
                {
                    this.ShowAlert(VirtualUI.T.FindAddressCoordsFail);
                }

                resultHandler(coords);
            });
        }

        #region Save, Exit

        /// <summary>
        /// A model that never uploads saves as complete, with validation; otherwise the entry is
        /// saved as in progress. The screen exits only if the save succeeds.
        /// </summary>
        public void SaveAndExit()
        {
            var noUpload = this.Model.Config.NoUpload;

            if (this.SaveDataToDisk(noUpload))
            {
                this.SetExit();
            }
        }

        public void NoSaveAndExit()
        {
            // Unless the entry is never uploaded, confirm with the user that their changes will be lost before exiting
            bool isComplete = this.Model.Config.NoUpload;
            // History edit always asks first. Otherwise no dialog shows when the model never
            // uploads, there is no entry, or the form has 'disableNoSaveConfirm'; in that case a
            // new entry is deleted before exiting.
            if (this.IsHistoryEditMode || (!isComplete && this.FormEntry != null && !this._fc.FormDef.GetAttributeValueBool("disableNoSaveConfirm")))
            {
                this.ShowConfirmNoSaveDialog();
            }
            else
            {
                if (this.FormEntry != null && !this.IsExistingEntry)
                {
                    this.FormEntry.Delete(true);
                }

                this.SetExit();
            }
        }

        public void Exit()
        {
            this.SetExit();
        }

        /// <summary>
        /// Saves the page with constraints, then validates every question before the last widget on
        /// this page. Failures replace the view with the validation list; otherwise the entry is
        /// saved as complete and the screen exits. Busy is cleared on every path.
        /// </summary>
        public void CompleteAndUpload(bool redirectToPrint = false)
        {
            this.SetBusy(true, VirtualUI.T.Loading);

            try
            {
                if (!this.SaveAnswersForCurrentScreen(true))
                {
                    return;
                }

                var invalidFields = this.ValidateForm(this.CurrentWidgets.Last().Model.FormIndex);
                if (invalidFields.Count > 0)
                {
                    this.InvalidFields = invalidFields;
                    this.ResetWidgets();
                    this.SetCurrentView(this.GenerateValidationView(), TransitionAnimation.Fade);
                    return;
                }

                this.UploadAndExit(redirectToPrint);
            }
            finally
            {
                this.SetBusy(false);
            }
        }
        #endregion

        #region Paging

        /// <summary>
        /// Inside a table, a left swipe goes to the next row through ':repnext:', which runs at
        /// once because it starts with ':'. Outside a table it moves to the next page only when
        /// Next is shown.
        /// </summary>
        public void SwipeLeft()
        {
            if (!this.PageSwipeEnabled)
            {
                return;
            }

            // if there is a repeating table underneath ?
            if (this.CurrentTableStack?.Count > 0)
            {
                this.JumpTo(":repnext:", false);
            }
            else if (this.ShowNext)
            {
                this.MoveNext();
            }
        }

        /// <summary>
        /// Goes back a row only when the top table's RowIdx is above 0. At row 0, or outside a
        /// table, it moves to the previous page when Previous is shown.
        /// </summary>
        public void SwipeRight()
        {
            if (!this.PageSwipeEnabled)
            {
                return;
            }

            // if there is a repeating table underneath ?
            TableInfo ti = null;
            if (this.CurrentTableStack?.PeekSafe(out ti) == true && ti.RowIdx > 0)
            {
                this.JumpTo(":repprev:", false);
            }
            else if (this.ShowPrevious)
            {
                this.MovePrevious();
            }
        }

        /// <summary>
        /// Does nothing while a widget is waiting for external data. The move runs once BgWorker is
        /// idle. XPath errors are logged and shown cut to 100 characters, other exceptions pass on,
        /// and busy is cleared either way.
        /// </summary>
        public void MoveNext()
        {
            var waitingWidget = this.FindWaitingWidget();
            if (waitingWidget != null && waitingWidget.IsWaitingForData)
            {
                return;
            }

            this.SetBusy(true, VirtualUI.T.Loading);
            this.BgWorker.QueueToRunWhenIdle(() =>
            {
                try
                {
                    this.MoveNextInternal();
                }
                catch (XPathException ex)
                {
                    AppConfig.Logger.Error(ex);
                    var exMessage = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    this.ShowCriticalError(exMessage);
                }
                finally
                {
                    this.SetBusy(false);
                }
            });
        }

        /// <summary>
        /// Saves the page first and stops if that fails. It then steps forward until an event that
        /// can be shown: the end of the form, a question on a different page, or a field-list group
        /// with questions. Repeat prompts either add repeats through the min/max rules or ask the
        /// user. Repeat junctures and repeats are stepped past.
        /// </summary>
        private void MoveNextInternal()
        {
            if (this.CurrentPromptIsQuestion)
            {
                var validateFullForm = this._fc.CurrentPage == null || this._fc.CurrentPage.ValidationMode != ValidationMode.EndOfForm;
                if (!this.SaveAnswersForCurrentScreen(validateFullForm))
                {
                    return;
                }

                // A page holding the current step goes straight to the end of the form
                if (this.CurrentWidgets.HasValues() && this.CurrentWidgets.Any(w => w.Model.IsCurrentStep))
                {
                    // These widgets hold the current step, so CreateView validates only up to this
                    // page's last widget before choosing between the validation view and the end
                    // view.
                    var endView = this.CreateView(EventEndOfForm);
                    if (endView != null)
                    {
                        this.SetCurrentView(endView, TransitionAnimation.Right);
                        this._fc.StepToNextEvent(true);
                    }

                    return;
                }
            }

            // If not at the end of the form ...
            if (this._fc.Event != EventEndOfForm)
            {
                int evt = -1;
                FormEntryCaption currentPage = this._fc.CurrentPage;

                // Find the first next page, question, or struct we can use ...
                while (evt != EventEndOfForm)
                {
                    evt = this._fc.StepToNextEvent(true);

                    // If at the end of this form
                    if (evt == EventEndOfForm)
                    {
                        var view = this.CreateView(evt);
                        if (view != null)
                        {
                            this.SetCurrentView(view, TransitionAnimation.Right);
                        }

                        return;
                    }
                    else if (evt == EventQuestion)
                    {
                        // Skip questions that belong to the page being left
                        if (currentPage != null && this._fc.CurrentPage != null && currentPage.TextID == this._fc.CurrentPage.TextID)
                        {
                            continue;
                        }

                        var view = this.CreateView(evt);
                        if (view != null)
                        {
                            this.SetCurrentView(view, TransitionAnimation.Right);
                        }

                        return;
                    }
                    else if (evt == EventPromptNewRepeat)
                    {
                        if (this.CurrentTableStack.Any())
                        {
                            return; // skip into the CurrentStack dataname
                        }

                        // When a repeat was added below the minimum, or the maximum is reached,
                        // MoveNext queues another pass from the current position. Otherwise the
                        // user is asked whether to add a repeat.
                        var result = this.HandleRepeatMinMax();
                        if (result != RepeatMinMaxResult.None)
                        {
                            this.MoveNext();
                            return;
                        }

                        this.ShowRepeatDialog();
                        return;
                    }
                    else if (evt == EventGroup)
                    {
                        // Step to next event if it is a screen layout group, or show the page if it has relevant widget children ...
                        if (!this._fc.IndexIsInFieldList || this._fc.GetQuestionPrompts().Length == 0)
                        {
                            continue;
                        }

                        var view = this.CreateView(evt);
                        if (view != null)
                        {
                            this.SetCurrentView(view, TransitionAnimation.Right);
                        }

                        return;
                    }
                    else if (evt == EventRepeatJuncture)
                    {
                        AppConfig.Logger.Debug("repeat juncture: " + this._fc.FormIndex.GetReference()?.ToString());
                    }
                    else if (evt == EventRepeat)
                    {
                        // Step into the repeat
                    }
                    else
                    {
                        AppConfig.Logger.Error("Unknown EVENT type: " + evt);
                    }
                }
            }
        }

        /// <summary>
        /// True when there is no 'repeatMin', when it is zero or cannot be parsed, or when the
        /// current count is above it. Example: repeatMin 2 gives false at two instances and true at
        /// three, so the delete button never offers to go below the minimum. False when there is no
        /// repeat group.
        /// </summary>
        public bool HasExceededMinimumRepeats()
        {
            var caption = this._fc.LastRepeatGroup;
            if (caption == null)
            {
                return false;
            }

            if (!(caption.FormElement is GroupDef fd))
            {
                return false;
            }

            int count = 0;
            if (fd.Attributes.ContainsKey("repeatMin"))
            {
                int.TryParse(fd.Attributes["repeatMin"], out count);
            }

            return (count == 0) || this._fc.LastRepeatGroupRepeatCount > count;
        }

        /// <summary>
        /// Outcome of HandleRepeatMinMax: a repeat was added, the maximum is reached, or neither
        /// applies.
        /// </summary>
        enum RepeatMinMaxResult { NewRepeat, HitLimit, None }

        // Adds a new repeat if the number of repeats is less than the min,
        // or reports that the max has been reached.
        private RepeatMinMaxResult HandleRepeatMinMax(bool showMaxAlert = false)
        {
            // The current index must hold a repeat prompt's GroupDef. Missing or unparsable limits
            // count as 0, meaning no limit. Example: repeatMin 2 with one repeat adds one and
            // returns NewRepeat. repeatMax 3 with three repeats returns HitLimit, and shows an
            // info message only when asked to.
            var fd = this._fc.FormDef.GetChild(this._fc.FormIndex) as GroupDef;
            int min = 0; int max = 0;
            if (fd.Attributes.ContainsKey("repeatMin"))
            {
                int.TryParse(fd.Attributes["repeatMin"], out min);
            }

            if (fd.Attributes.ContainsKey("repeatMax"))
            {
                int.TryParse(fd.Attributes["repeatMax"], out max);
            }

            if (this._fc.LastRepeatCount < min && min != 0)
            {
                this.NewRepeat();
                return RepeatMinMaxResult.NewRepeat;
            }
            else if (this._fc.LastRepeatCount >= max && max != 0)
            {
                if (showMaxAlert)
                {
                    this.ShowInfoMessage(VirtualUI.T.RepeatLimitHit, 3000);
                }

                return RepeatMinMaxResult.HitLimit;
            }

            return RepeatMinMaxResult.None;
        }

        /// <summary>
        /// Same guard, queueing and error handling as MoveNext.
        /// </summary>
        public void MovePrevious()
        {
            var waitingWidget = this.FindWaitingWidget();
            if (waitingWidget != null && waitingWidget.IsWaitingForData)
            {
                return;
            }

            this.SetBusy(true, VirtualUI.T.Loading);
            this.BgWorker.QueueToRunWhenIdle(() =>
            {
                try
                {
                    this.MovePreviousInternal();
                }
                catch (XPathException ex)
                {
                    AppConfig.Logger.Error(ex);
                    var exMessage = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    this.ShowCriticalError(exMessage);
                }
                finally
                {
                    this.SetBusy(false);
                }
            });
        }

        /// <summary>
        /// Going back from a table row or a gallery page requires the page to pass validation,
        /// unless it validates at the end of the form; elsewhere the page is only auto-saved. A
        /// table on the stack comes first: its page is shown and scrolled to the row the user came
        /// from. Otherwise the controller steps back to the nearest question, the form's beginning,
        /// or a field-list group other than this page that has questions and is neither a table nor
        /// a gallery widget.
        /// </summary>
        public void MovePreviousInternal()
        {
            if (this.CurrentPromptIsQuestion)
            {
                var validateFullForm = this.CurrentTableStack.Any() || this._fc.CaptionPrompt.FormElement.IsGalleryWidget;
                bool ans = this.SaveAnswersForCurrentScreen(validateFullForm && this._fc.CurrentPage?.ValidationMode != ValidationMode.EndOfForm);
                if (validateFullForm && !ans)
                {
                    return;
                }
            }

            // If there is a table to go back to ?
            if (this.CurrentTableStack.PopSafe(out TableInfo last))
            {
                this._lastTableRowIdx = last.RowIndexOnPage;
                this.JumpTo(last.Widget, false, TransitionAnimation.Left);
                return;
            }

            // If this is not the first group (i.e. screen) ...
            FormIndex currentPage = this._fc.CurrentPage?.FormIndex;

            int evt;
            if (this._fc.Event != EventBeginningOfForm)
            {
                evt = this._fc.StepToPreviousEvent();
                // Example: stepping back from page B passes over B's own group event and over a
                // table widget caption, then stops at page A's field-list group.
                while (evt != EventBeginningOfForm
                        && (evt != EventGroup || this._fc.FormIndex.Equals(currentPage) || this._fc.CaptionPrompt.FormElement.IsTableWidget || this._fc.CaptionPrompt.FormElement.IsGalleryWidget || !this._fc.IndexIsInFieldList || (this._fc.IndexIsInFieldList && this._fc.GetQuestionPrompts().Length <= 0))
                        && evt != EventQuestion)
                {
                    evt = this._fc.StepToPreviousEvent();
                }

                var view = this.CreateView(evt);
                if (view != null)
                {
                    this.SetCurrentView(view, TransitionAnimation.Left);
                }
            }
        }

        #endregion
        /// <summary>
        /// Saves as complete, and exits only if that works. The print redirect and an optional
        /// 'uploadInteraction' attribute are queued as navigation first. The interaction's value
        /// has its data names replaced against the current index, and any status text from building
        /// the request shows as an alert.
        /// </summary>
        private void UploadAndExit(bool redirectToPrint = false)
        {
            AppConfig.Logger.Debug("Uploading Form");

            if (this.SaveDataToDisk(true))
            {
                if (redirectToPrint)
                {
                    AppConfig.Navigation.QueueRedirect(NavigateRequest.To(AppView.FormEntryPrint, this.FormEntry.Id));
                }

                var insOpenUrl = this._fc?.FormDef?.FromJsonAttribute<ScreenDesignInteraction>("uploadInteraction");
                if (insOpenUrl != null)
                {
                    if (insOpenUrl.InteractValue != null)
                    {
                        insOpenUrl.InteractValue = FormulaUtils.ReplaceDataNames(this.FormController.FormDef, insOpenUrl.InteractValue, this._fc.FormIndex, insOpenUrl.OpensScreenWithFormulaParameter());
                    }

                    var nr = NavigateRequest.NavigateInteraction(insOpenUrl, "", out var nrStatus);
                    if (nr != null)
                    {
                        AppConfig.Navigation.QueueRedirect(nr);
                    }

                    if (nrStatus.HasValue())
                    {
                        this.ShowAlert(nrStatus);
                    }
                }

                this.SetExit();
            }
        }

        /// <summary>
        /// True on a question event or a group event, the two events that CreateView turns into a
        /// page of widgets.
        /// </summary>
        private bool CurrentPromptIsQuestion => this._fc.Event.In(new[] { EventQuestion, EventGroup });

        #region Form Pages Tab

        // Rebuild the paging tab
        public void SetPagesTab()
        {
            // Rebuilds the tabs by walking the whole form from the start, so the controller index
            // is saved here and restored at the end.
            FormIndex origIdx = this._fc.FormIndex;
            var currentTopLevel = this._fc.CurrentTopLevelPage?.DataName;
            var pagesTab = Page.PagesTab;

            // Old tabs are detached before the list is cleared.
            foreach (VTabButton tab in pagesTab)
            {
                tab.Detach();
            }

            pagesTab.Clear();

            // --------------
            // Get design
            ScreenDesignFontStyle style = this._fc.FormDef.FromJsonAttribute<ScreenDesignFontStyle>("pageTabStyle", new ScreenDesignFontStyle() { Color = "#FFFFFF" });

            // Default from theme
            string selectedColor = VirtualUI.S.Color_DefaultBtnBg;

            // User Specified
            if (this._fc.FormDef.Attributes.ContainsKey("pageTabSelBg"))
            {
                selectedColor = this._fc.FormDef.Attributes["pageTabSelBg"];
            }

            // Default from theme
            string unSelectedColor = VirtualUI.S.Color_UnSelectedBg;

            // User Specified
            if (this._fc.FormDef.Attributes.ContainsKey("pageTabBg"))
            {
                unSelectedColor = this._fc.FormDef.Attributes["pageTabBg"];
            }
            // --------------

            this._fc.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());

            // One tab per field-list group, repeat prompt or repeat, keyed by data name. Table and
            // gallery widget captions are skipped.
            int evt = this._fc.StepToNextEvent(true);
            bool limitTo1stStep = false;

            while (evt != EventEndOfForm)
            {
                if (this._fc.CaptionPrompt.FormElement.IsTableWidget || this._fc.CaptionPrompt.FormElement.IsGalleryWidget)
                {
                    evt = this._fc.StepToNextEvent(true);
                    continue;
                }

                // With PageTabLimitToCurrentStep, the first group after the current-step question
                // ends the tab list.
                if (evt == EventQuestion && this._fc.QuestionPrompt.IsCurrentStep && this.PageTabLimitToCurrentStep)
                {
                    limitTo1stStep = true;
                }

                if (evt == EventGroup && limitTo1stStep)
                {
                    break;
                }

                string dataname = string.Empty;

                if (this._fc.CaptionPrompt != null)
                {
                    dataname = this._fc.CaptionPrompt.DataName;
                }

                if ((evt == EventGroup && this._fc.IndexIsInFieldList)
                    || evt == EventPromptNewRepeat
                    || evt == EventRepeat)
                {
                    // Registering lets a relevance change rebuild the tabs through
                    // FormElementStateChanged. Irrelevant groups are stepped over as a whole, and
                    // other irrelevant items are stepped past.
                    var element = this._fc.FormDef.Instance.GetElementForDataName(dataname);
                    element?.RegisterStateObserver(this);

                    bool skip = element != null && !element.IsRelevant();
                    if (skip)
                    {
                        if (evt == EventGroup)
                        {
                            evt = this._fc.StepOverGroup();
                            continue;
                        }
                        else
                        {
                            evt = this._fc.StepToNextEvent(true);
                            continue;
                        }
                    }

                    string btnVal = this._fc.CaptionPrompt.QuestionText;

                    // An empty caption falls back to the data name.
                    bool newButton = string.IsNullOrEmpty(btnVal);
                    if (newButton)
                    {
                        btnVal = dataname;
                    }

                    // Repeats share the tab of their data name: each further repeat event
                    // increments the tab's Index and relabels it. Example: the second repeat of
                    // 'Visit' makes the label 'Visit [2]'.
                    VTabButton existingButton = pagesTab.FirstOrDefault(p => p.Data == dataname);
                    if (existingButton == null)
                    {
                        var tb = new VTabButton
                        {
                            Index = 1,
                            Text = btnVal,
                            BgColor = currentTopLevel == dataname ? selectedColor : unSelectedColor,
                            Data = dataname,
                            Tapped = () =>
                            {
                                // The data name does not start with ':', so the search is queued
                                // behind the busy indicator.
                                this.JumpTo(dataname, false);
                            },
                            IsSelected = currentTopLevel == dataname,
                            CornerRadius = VirtualUI.S.CornersNone,
                            Flex = { Grow = 1 },
                        };

                        tb.ApplyDesignStyle(style, 0);

                        tb.CornerRadius.BottomLeft = false;
                        tb.CornerRadius.BottomRight = false;

                        pagesTab.Add(tb);
                    }
                    else
                    {
                        if (evt == EventRepeat)
                        {
                            existingButton.Index++;
                            existingButton.Text = btnVal + " [" + existingButton.Index + "]";
                        }
                    }
                }

                evt = this._fc.StepToNextEvent(false);
            }

            // Tablets show up to 6 tabs per screen and other devices 4, never more than there are
            // tabs; 3 tabs on a phone gives 3.
            pagesTab.TabsPerScreen = VirtualUI.D.IsTablet ? 6 : 4;
            if (pagesTab.TabsPerScreen > pagesTab.Count)
            {
                pagesTab.TabsPerScreen = pagesTab.Count;
            }

            // Set the correct tab (current/selected)
            if (pagesTab.Count > 0)
            {
                // If no tab matched the current top-level page but one exists, the first tab is
                // highlighted when the walk began at the start of the form, and the last tab
                // otherwise. Only BgColor changes here; IsSelected stays as set above.
                var firstOrLastSelected = pagesTab.Any(b => b.BgColor == selectedColor);
                if (!firstOrLastSelected && !string.IsNullOrEmpty(currentTopLevel))
                {
                    if (origIdx.IsBeginningOfFormIndex())
                    {
                        pagesTab.First().BgColor = selectedColor;
                    }
                    else
                    {
                        pagesTab.Last().BgColor = selectedColor;
                    }
                }
            }

            // select tab appropriately
            Page.TabScroller.UpdateUI();
            Page.TabScroller.ScrollTo(pagesTab.FirstOrDefault(t => t.IsSelected));

            this._fc.JumpToIndex(origIdx);
        }
        #endregion

        #region IFormElementStateListener Implements
        /// <summary>
        /// Changes reported for form definition elements are ignored; only tree element changes are
        /// acted on.
        /// </summary>
        public void FormElementStateChanged(FormElementBase question, FormElementStateChange changeFlag)
        {
        }

        /// <summary>
        /// Only relevance changes count. A question inside a flow layout schedules that layout's
        /// refresh. Anything else, such as a page group registered by SetPagesTab, rebuilds the
        /// tabs.
        /// </summary>
        public void FormElementStateChanged(TreeElement question, FormElementStateChange changeFlag)
        {
            if (changeFlag != FormElementStateChange.Relevant)
            {
                return;
            }

            var info = FormDef.FindQuestionByRef(question.GetRef(), this._fc.FormDef, true)?.FlowLayout;
            if (info != null)
            {
                this.UpdateFlowLayout(info);
                return;
            }

            this.SetPagesTab();
        }
        #endregion

        #region Scanning

        /// <summary>
        /// Runs the interaction once BgWorker is idle. With a positive delay, the scheduler calls
        /// this method again after delayMilliseconds with the default delay, so that run is then
        /// queued as usual.
        /// </summary>
        public void HandleInteraction(ScreenDesignInteraction interaction, FormIndex index, Action<string> saveInteractionResult = null, int delayMilliseconds = -1)
        {
            if (delayMilliseconds <= 0)
            {
                this.BgWorker.QueueToRunWhenIdle(() =>
                {
                    this.HandleInteractionInternal(interaction, index, saveInteractionResult);
                });
            }
            else
            {
                this.BgWorker.Schedule(() => this.HandleInteraction(interaction, index, saveInteractionResult), delayMilliseconds);
            }
        }

        /// <summary>
        /// Most types first call saveInteractionResult with null, then navigate, upload, save or
        /// exit. Other types get the data names in their value replaced. Geocoding is done here;
        /// the rest go through NavigateInteractionAsync, with the reload names stored for the
        /// return. Any exception is logged and shown as a generic action error and gives false;
        /// every other path gives true.
        /// </summary>
        protected bool HandleInteractionInternal(ScreenDesignInteraction interaction, FormIndex index, Action<string> saveInteractionResult)
        {
            try
            {
                if (interaction.InteractionType == InteractionType.JumpPage)
                {
                    var screen = interaction.InteractScreen;
                    var createNewRepeat = false;
                    if (!this.IsHistoryViewMode)
                    {
                        // In history view the value never asks for a new repeat.
                        if (interaction.InteractValue != null)
                        {
                            bool.TryParse(interaction.InteractValue, out createNewRepeat);
                        }
                    }

                    saveInteractionResult?.Invoke(null);
                    this.JumpTo(screen, createNewRepeat);
                }
                else if (interaction.InteractionType == InteractionType.UploadForm)
                {
                    saveInteractionResult?.Invoke(null);
                    this.CompleteAndUpload();
                }
                else if (interaction.InteractionType == InteractionType.UploadAndPrintForm)
                {
                    saveInteractionResult?.Invoke(null);
                    // Without a printing template the form still uploads, and an alert says it
                    // can't print.
                    if (this.FormEntry.FormScreen.HasPrintingTemplate)
                    {
                        this.CompleteAndUpload(true);
                    }
                    else
                    {
                        this.CompleteAndUpload();
                        this.ShowAlert(VirtualUI.T.CantPrintNoHtmlTemplate);
                    }
                }
                else if (interaction.InteractionType == InteractionType.ExitSave)
                {
                    saveInteractionResult?.Invoke(null);
                    this.SaveAndExit();
                }
                else if (interaction.InteractionType == InteractionType.ExitNoSave)
                {
                    saveInteractionResult?.Invoke(null);
                    this.NoSaveAndExit();
                }
                else if (interaction.InteractionType == InteractionType.SaveNoExit)
                {
                    saveInteractionResult?.Invoke(null);
                    // A successful save without exit marks the entry as existing, so a later exit
                    // without saving keeps the entry instead of deleting it.
                    if (this.SaveDataToDisk(false))
                    {
                        this.IsExistingEntry = true;
                    }
                }
                else if (interaction.InteractionType == InteractionType.ExitAllScreens)
                {
                    saveInteractionResult?.Invoke(null); // do not leave the screen locked.
                    this.ShowQuitDialog();
                }
                else
                {
                    // Replace the data names in the interaction values only
                    if (interaction.InteractValue != null)
                    {
                        // The interaction is copied, so data-name replacement changes only the
                        // copy and the caller's interaction keeps its formula text for the next
                        // run.
                        interaction = new ScreenDesignInteraction
                        {
                            InteractionType = interaction.InteractionType,
                            InteractScreen = interaction.InteractScreen,
                            InteractValue = interaction.InteractValue,
                            ReloadDatanames = interaction.ReloadDatanames,
                        };

                        interaction.InteractValue = FormulaUtils.ReplaceDataNames(this.FormController.FormDef, interaction.InteractValue, index, interaction.OpensScreenWithFormulaParameter());
                    }

                    if (interaction.InteractionType == InteractionType.GeocodeAddress)
                    {
                        this.GeocodeAddress(interaction.InteractValue, saveInteractionResult);
                        return true;
                    }

                    // Reload names split on commas and semicolons; RecalculateFields trims them
                    // later.
                    this._dataNamesToReload = interaction.ReloadDatanames.HasValue() ? interaction.ReloadDatanames.Split(',', ';').ToList() : new List<string>();

                    // Context for simulated input
                    var questionText = this._fc.GetCaptionPrompt(index).QuestionText ?? string.Empty;
                    // A non-null result is shown as an alert; only a null result calls
                    // saveInteractionResult.
                    AppConfig.Navigation.NavigateInteractionAsync(interaction, questionText, (result) =>
                    {
                        if (result != null)
                        {
                            this.ShowAlert(result);
                        }
                        else
                        {
                            saveInteractionResult?.Invoke(null);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error(ex);

                this.ShowAlert(VirtualUI.T.ActionError);

                return false;
            }

            return true;
        }

        private void PopulateGallery(List<string> fileNames, GalleryWidgetPR galleryPR, string captionTxt)
        {
            // The caption and the widget's caption data name are passed to the form definition
            // only when a caption was entered. The references returned go to the widget for
            // watermarking and dependency triggering. The widget then refreshes, hot data is
            // cleared and navigation stops waiting for an external result.
            Dictionary<string, TreeReference> iRefs = captionTxt.HasValue()
                ? this._fc.FormDef.PopulateGallery(galleryPR.Model, fileNames, galleryPR.CaptionDataName, captionTxt)
                : this._fc.FormDef.PopulateGallery(galleryPR.Model, fileNames);

            galleryPR.ApplyWatermarkAndTriggerHotDataDependencies(iRefs);

            // Triggers the table from Relevant & populates the rest of the fields as required
            galleryPR.RefreshWidget(FormElementStateChange.Filter);

            EvaluationContext.ClearHotData();

            AppConfig.Navigation.IsWaitingOnExternalResult = false;
        }

        private void HandleGalleryResult(AppView fromView, GalleryWidgetPR galleryPR, object result, string captionTxt = null)
        {
            // Camera views return one file path as a string. Other views return a tuple of paths
            // and an excluded count; the count is reported before the remaining files are
            // processed. Empty results change nothing.
            if (fromView == AppView.ExtImageCapture || fromView == AppView.ImageCapture)
            {
                if (result is string answer && answer.HasValue())
                {
                    List<string> fileNames = galleryPR.ProcessMediaFiles(new List<string> { answer });
                    this.PopulateGallery(fileNames, galleryPR, captionTxt);
                }
            }
            else if (result is Tuple<List<string>, int> results)
            {
                var (answers, excluded) = results;

                if (excluded > 0)
                {
                    this.ShowAlert(string.Format(VirtualUI.T.MediaFilesExcluded, excluded));
                }

                if (answers.HasValues())
                {
                    List<string> fileNames = galleryPR.ProcessMediaFiles(answers);
                    this.PopulateGallery(fileNames, galleryPR, captionTxt);
                }
            }
        }

        public void HandleExternalResult(AppView fromView, object result)
        {
            // Image capture results are handled on the next resume, once the capture page has
            // closed, as web views can fail when used while suspended behind a modal page.
            if (fromView == AppView.ImageCapture)
            {
                this._onNextResume = () =>
                {
                    this.BgWorker?.Queue(() => this.HandleExternalResultBg(fromView, result));
                };
            }
            else
            {
                this.BgWorker?.Queue(() => this.HandleExternalResultBg(fromView, result));
            }
        }

        /// <summary>
        /// Records the call, then finds the widget waiting for the result. A gallery stops waiting
        /// and either takes the result at once or, when it asks for captions and a result exists,
        /// first shows an input dialog whose OK passes the caption on; busy is cleared after either
        /// path. Other widgets take a string path as binary data when it is a map result or an
        /// existing file.
        /// </summary>
        private void HandleExternalResultBg(AppView fromView, object result)
        {
            AppConfig.Recorder?.RecordCurrentPresenterMethodCall(new CurrentPresenterMethodCallInfo(nameof(this.HandleExternalResult), new object[] { fromView, result }));
            IGetsExternalData widgetPR = this.FindWaitingWidget();
            if (widgetPR is GalleryWidgetPR galleryPR)
            {
                galleryPR.IsWaitingForData = false;

                if (galleryPR.IncludeGeo)
                {
                    AppConfig.Geo.RaiseLocationCapturedAndStop();
                }

                if (!galleryPR.ShowCaptionPopup || result == null)
                {
                    this.HandleGalleryResult(fromView, galleryPR, result);
                    base.SetBusy(false, null, true);
                    return;
                }

                // Show caption input popup
                this.Page.InputDialog.Title = VirtualUI.T.Caption;
                this.Page.InputDialog.Message = VirtualUI.T.EnterCaption;
                this.Page.InputDialog.Option1 = VirtualUI.T.Ok;
                this.Page.InputDialog.Option2 = VirtualUI.T.Cancel;
                this.Page.InputDialog.HintText = VirtualUI.T.TextHint;
                // The dialog is shared with the table cell editor, so its field type and length limit
                // are cleared here.
                this.Page.InputDialog.fieldType = VInputDialogBox.FieldType.String;
                this.Page.InputDialog.MaxInputLength = 0;
                this.Page.InputDialog.OptionSelected = optResult =>
                {
                    if (optResult is { Option: DialogOption.Option1 })
                    {
                        this.HandleGalleryResult(fromView, galleryPR, result, optResult?.Input);
                    }

                    base.SetBusy(false, null, true);
                };

                this.Page.InputDialog.Show();
                return;
            }

            try
            {
                // Non-string results are only logged; the finally block still clears the waiting
                // flag and busy.
                if (result is not string answer)
                {
                    AppConfig.Logger.Debug("HandleExternalResult: Null result");
                    return;
                }

                if (fromView == AppView.MapCapture || AppConfig.FileSystem.FileExists(answer))
                {
                    this.SetBinaryData(answer);
                }
                else
                {
                    this.ShowAlert(VirtualUI.T.FileCouldNotBeRetrieved);
                    AppConfig.Logger.Error("Result file does not exist: " + result);
                }
            }
            finally
            {
                // The waiting widget is looked up again. OCR widgets stay waiting after a result
                // and other widgets stop waiting, and widgets that include location end location
                // capture. Busy is cleared unless a widget is still waiting.
                widgetPR = this.FindWaitingWidget();
                if (widgetPR != null)
                {
                    widgetPR.IsWaitingForData = widgetPR is OCRWidgetPR;

                    if (widgetPR is ImageWidgetPR ip && ip.IncludeGeo)
                    {
                        AppConfig.Geo.RaiseLocationCapturedAndStop();
                    }

                    if (widgetPR is GalleryMediaWidgetPR gp && gp.IncludeGeo)
                    {
                        AppConfig.Geo.RaiseLocationCapturedAndStop();
                    }
                }

                if (widgetPR == null || !widgetPR.IsWaitingForData)
                {
                    base.SetBusy(false, null, true);
                }

                EvaluationContext.ClearHotData();

                AppConfig.Navigation.IsWaitingOnExternalResult = false;
            }
        }

        /// <summary>
        /// Returns the first current widget waiting for external data, or null when there are no
        /// widgets or none is waiting.
        /// </summary>
        public IGetsExternalData FindWaitingWidget()
        {
            if (this.CurrentWidgets == null)
            {
                return null;
            }

            foreach (IFormWidgetPresenter widget in this.CurrentWidgets)
            {
                if (widget is IGetsExternalData gw && gw.IsWaitingForData)
                {
                    return gw;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives the answer to the waiting binary widget and auto-saves the page without
        /// constraints. With no waiting binary widget, the answer is logged in an exception's data
        /// instead.
        /// </summary>
        private void SetBinaryData(string answer)
        {
            IBinaryWidgetPR widgetPR = this.FindWaitingWidget() as IBinaryWidgetPR;
            if (widgetPR != null)
            {
                widgetPR.SetBinaryData(answer);
                this.SaveAnswersForCurrentScreen(false);
            }
            else
            {
                var ex = new Exception("No Waiting VM");
                ex.Data["Answer"] = answer;

                AppConfig.Logger.Error(ex);
            }
        }
        #endregion

        /// <summary>
        /// Returns an empty list in read-only mode or when validation is disabled. Otherwise it
        /// walks from the start, stopping at upToIndex if one is given, and checks every question's
        /// current answer. A table question is pushed on a stack, and the next new-repeat prompt
        /// pops it and checks the repeat count against 'repeatMin'. The controller index is
        /// restored before returning.
        /// </summary>
        public List<ValidationFail> ValidateForm(FormIndex upToIndex = null)
        {
            // readonly hack.
            if (this.IsReadOnlyMode)
            {
                return new List<ValidationFail>();
            }

            if (AppConfig.SupportLogin?.DisableFormValidation ?? false)
            {
                return new List<ValidationFail>();
            }

            // validation disabled
            if (this.DisableFormValidation)
            {
                return new List<ValidationFail>();
            }

            // Remember.
            var remember = this._fc.FormIndex;

            // Validate the form before completion
            this._fc.JumpToIndex(FormIndex.CreateBeginningOfFormIndex());
            var invalidQuestions = new List<ValidationFail>();
            int evt;
            Stack<FormIndex> activeRepeats = new Stack<FormIndex>();
            while ((evt = this._fc.StepToNextEvent(false)) != EventEndOfForm)
            {
                if (upToIndex != null && this._fc.FormIndex.CompareTo(upToIndex) >= 0)
                {
                    // Dont validate past the specified index.  There may be skipped groups etc.
                    break;
                }

                AnswerValidationResult con;
                if (activeRepeats.Any() && evt == EventPromptNewRepeat)
                {
                    var fd = this._fc.FormDef.GetChild(this._fc.FormIndex) as GroupDef;
                    // A missing 'repeatMin' gives -1, and no count is below that.
                    var reqCount = fd?.GetAttributeValueInt("repeatMin", -1) ?? -1;

                    var loc = activeRepeats.Pop();

                    con = AnswerValidationResult.OK;
                    if (this._fc.LastRepeatGroupRepeatCount < reqCount)
                    {
                        con = AnswerValidationResult.RangeMin;
                    }

                    if (con != AnswerValidationResult.OK)
                    {
                        var group = this._fc.GetQuestionPrompt(loc);
                        var txt = group.QuestionText ?? string.Empty;
                        // Question text is cut for display to 80 characters on wide screens and 40
                        // otherwise, plus '...'. Example: a 50-character text on a narrow screen
                        // shows its first 40 characters.
                        var len = VirtualUI.D.IsWide ? 80 : 40;
                        if (txt.Length > len)
                        {
                            txt = txt.Substring(0, len) + "...";
                        }

                        invalidQuestions.Add(new ValidationFail
                        {
                            Index = loc,
                            QuestionText = txt,
                            ErrorMessage = this.GetConstraintMessage(group, con, false, reqCount),
                        });
                    }
                }

                if (evt == EventQuestion)
                {
                    // The stored answer is passed back through AnswerQuestion, and its result
                    // decides whether the question is listed.
                    con = this._fc.AnswerQuestion(this._fc.QuestionPrompt.AnswerValue, false);
                    if (con != AnswerValidationResult.OK)
                    {
                        var question = this._fc.QuestionPrompt;
                        var txt = question.QuestionText ?? string.Empty;
                        var len = VirtualUI.D.IsWide ? 80 : 40;
                        if (txt.Length > len)
                        {
                            txt = txt.Substring(0, len) + "...";
                        }

                        invalidQuestions.Add(new ValidationFail
                        {
                            Index = this._fc.FormIndex,
                            QuestionText = txt,
                            ErrorMessage = this.GetConstraintMessage(question, con, false),
                        });
                    }

                    // If this is repeated table, push it on top of the stack with its index
                    if (this._fc.QuestionPrompt.ControlType == ControlTableData && this._fc.QuestionPrompt.AppearanceHint is ("table" or "gallery"))
                    {
                        activeRepeats.Push(this._fc.FormIndex);
                    }
                }
            }

            this._fc.JumpToIndex(remember);
            return invalidQuestions;
        }

        /// <summary>
        /// A custom message wins: for a constraint failure the constraint text, falling back to the
        /// invalid message; for required or repeat-minimum failures the invalid message. Without
        /// one, a generic text is used, followed by a newline and the question text cut to 40 or 80
        /// characters. Repeat minimum never appends the question text, because qText and the count
        /// are formatted into its message. Any other result yields just a newline and the question
        /// text.
        /// </summary>
        private string GetConstraintMessage(FormEntryPrompt fep, AnswerValidationResult saveStatus, bool appendQuestionText = true, int repeatMinReq = 0)
        {
            var qText = fep.QuestionText ?? string.Empty;
            string error = null;
            string customMessage = null;
            switch (saveStatus)
            {
                case AnswerValidationResult.ConstraintViolated:
                    customMessage = fep.ConstraintText;
                    if (string.IsNullOrEmpty(customMessage))
                    {
                        customMessage = fep.InvalidMessage;
                    }

                    if (string.IsNullOrEmpty(customMessage))
                    {
                        error = VirtualUI.T.AnswerInvalid;
                    }

                    break;
                case AnswerValidationResult.RequiredButEmpty:
                    customMessage = fep.InvalidMessage;
                    if (string.IsNullOrEmpty(customMessage))
                    {
                        error = VirtualUI.T.AnswerRequired;
                    }

                    break;
                case AnswerValidationResult.RangeMin:
                    customMessage = fep.InvalidMessage;
                    appendQuestionText = false;
                    if (string.IsNullOrEmpty(customMessage))
                    {
                        error = string.Format(VirtualUI.T.RepeatMinReq, qText, repeatMinReq);
                    }

                    break;
            }

            if (!string.IsNullOrEmpty(customMessage))
            {
                return customMessage;
            }

            if (!appendQuestionText)
            {
                return error;
            }

            var qLen = VirtualUI.D.IsWide ? 80 : 40;

            if (qText.Length > qLen)
            {
                qText = qText.Substring(0, qLen) + "...";
            }

            return error + "\n" + qText;
        }

        #region Answer Saving
        /// <summary>
        /// True while SaveAnswersForCurrentScreen runs, and reset even when it throws.
        /// </summary>
        public bool IsSavingCurrentScreen { get; set; }

        /// <summary>
        /// Save the answers for all widgets on the current screen.
        /// </summary>
        /// <param name="evaluateConstraints">Check whether each answer is valid when saving. If false, invalid answers are still saved. Setting this to false ignores validation.</param>
        public bool SaveAnswersForCurrentScreen(bool evaluateConstraints = false)
        {
            this.IsSavingCurrentScreen = true;
            try
            {
                return this.SaveAnswersForCurrentScreenInternal(evaluateConstraints);
            }
            finally
            {
                this.IsSavingCurrentScreen = false;
            }
        }

        /// <summary>
        /// Read-only mode and disabled validation return true without saving. Without constraints,
        /// the page is auto-saved to disk as it stands. With constraints, each question widget on a
        /// question or field-list page is saved and checked. The first failure scrolls to its
        /// widget, shows its message and returns false without a disk save.
        /// </summary>
        private bool SaveAnswersForCurrentScreenInternal(bool evaluateConstraints)
        {
            // readonly hack.
            if (this.IsReadOnlyMode)
            {
                return true;
            }

            if (AppConfig.SupportLogin?.DisableFormValidation ?? false)
            {
                return true;
            }

            // validation disabled
            if (this.DisableFormValidation)
            {
                return true;
            }

            if (!evaluateConstraints)
            {
                this.FormEntry.SaveText = VirtualUI.T.AutoSaved;
                new FormSaveToDisk().SaveForm(this, false);
                return true;
            }

            // Only evaluate question widgets, not tables or struct groups ...
            if (this._fc.Event == EventQuestion || (this._fc.Event == EventGroup && this._fc.IndexIsInFieldList))
            {
                foreach (var qw in this.CurrentWidgets)
                {
                    FormIndex index = qw.Model.FormIndex;
                    if (this._fc.GetEvent(index) == EventQuestion)
                    {
                        var result = this.SaveAnswerForWidget(qw, evaluateConstraints);
                        // Error means SaveAnswer already showed a critical error. Checking stops,
                        // and control falls through to the disk save below.
                        if (result == AnswerValidationResult.Error)
                        {
                            break;
                        }

                        if (evaluateConstraints && result != AnswerValidationResult.OK)
                        {
                            int reqCount = 0;

                            // A repeat-minimum failure needs the required count for its message,
                            // read from the table's group.
                            if (result == AnswerValidationResult.RangeMin)
                            {
                                var rf = this.FormController.FormDef.GetChild(qw.Model.TableIndex) as GroupDef;
                                reqCount = rf.GetAttributeValueInt("repeatMin", -1);
                            }

                            if (this.Page.ContentHost != null)
                            {
                                if (this.Page.ContentHost.Children[0] is FormWidgetHostVView view)
                                {
                                    var fw = view.Widgets.FirstOrDefault(w => (object)w == (object)qw.GetVWidget());
                                    if (fw != null)
                                    {
                                        view.WidgetScroller.ScrollTo(fw);
                                    }
                                }
                            }

                            var prompt = this._fc.GetQuestionPrompt(index);
                            this.ShowConstraintMessage(prompt, result, reqCount);

                            return false;
                        }
                    }
                }
            }

            this.FormEntry.SaveText = VirtualUI.T.AutoSaved;
            FormSaveToDisk fileSaver = new FormSaveToDisk();
            fileSaver.SaveForm(this, false);
            return true;
        }

        /// <summary>
        /// Checks an answer without saving it. Read-only mode and disabled validation always pass.
        /// </summary>
        public AnswerValidationResult ValidateAnswer(FormIndex index, NRosa.Core.Model.Data.IAnswerData answer)
        {
            if (this.IsReadOnlyMode)
            {
                return AnswerValidationResult.OK;
            }

            if (AppConfig.SupportLogin?.DisableFormValidation ?? false)
            {
                return AnswerValidationResult.OK;
            }

            if (this.DisableFormValidation)
            {
                return AnswerValidationResult.OK;
            }

            return this._fc.ValidateAnswer(index, answer);
        }

        /// <summary>
        /// Save an answer and optionally validate it
        /// </summary>
        /// <param name="evaluateConstraints">Check whether answer is valid when saving and return failure result if not</param>
        /// <param name="forceTrigger">Ignores validation to always trigger dependent questions if true</param>
        public AnswerValidationResult SaveAnswer(
            NRosa.Core.Model.Data.IAnswerData answer,
            FormIndex index,
            bool evaluateConstraints,
            bool forceTrigger = false,
            bool showConstraintMessage = true,
            bool ignoreValidationTrigger = false)
        {
            // Read-only mode saves nothing. The answer is stored even when validation fails;
            // validation only decides the result and the state change sent to observers. An
            // exception shows a critical error and returns Error.
            if (this.IsReadOnlyMode)
            {
                return AnswerValidationResult.OK;
            }

            try
            {
                // The controller save runs between AsSystem and AsUser. The catch block calls
                // AsUser too, so the recorder doesn't stay in system mode after a failure.
                AppConfig.Recorder?.AsSystem();
                this._fc.SaveAnswer(index, answer, forceTrigger);
                AppConfig.Recorder?.AsUser();

                if (AppConfig.SupportLogin?.DisableFormValidation ?? false)
                {
                    return AnswerValidationResult.OK;
                }

                if (this.DisableFormValidation)
                {
                    return AnswerValidationResult.OK;
                }

                AnswerValidationResult result = AnswerValidationResult.OK;
                if (evaluateConstraints)
                {
                    result = this._fc.ValidateAnswer(index, answer);
                }

                if (!ignoreValidationTrigger)
                {
                    this.ValidationTrigger(result, index, showConstraintMessage);
                }

                return result;
            }
            catch (Exception e)
            {
                AppConfig.Recorder?.AsUser();

                this.ShowCriticalError(e.Message, e);

                return AnswerValidationResult.Error;
            }
        }

        private AnswerValidationResult SaveAnswerForWidget(IFormWidgetPresenter widgetPR, bool evalConstraints)
        {
            // Saves without the usual validation trigger, so the state change is sent only once,
            // silently, at the end. For a relevant table or gallery with a positive 'repeatMin',
            // fewer rows than that gives RangeMin. Example: repeatMin 2 with one row fails.
            var answer = widgetPR.GetAnswer();
            var index = widgetPR.Model.FormIndex;

            var result = this.SaveAnswer(answer, index, evalConstraints, ignoreValidationTrigger: true);
            if (result != AnswerValidationResult.OK)
            {
                this.ValidationTrigger(result, index, showConstraintMessage: false);
                return result;
            }

            // Tables only check the minimum number of repeats
            if (evalConstraints && widgetPR.Model.Question.ControlType == ControlTableData && widgetPR.Model.AppearanceHint is ("table" or "gallery") && widgetPR.Model.mTreeElement.IsRelevant())
            {
                var rf = this.FormController.FormDef.GetChild(widgetPR.Model.TableIndex) as GroupDef;
                int reqCount = rf?.GetAttributeValueInt("repeatMin", -1) ?? -1;
                if (reqCount > 0 && widgetPR.RepeatCount < reqCount)
                {
                    result = AnswerValidationResult.RangeMin;
                }
            }

            this.ValidationTrigger(result, index, showConstraintMessage: false);
            return result;
        }

        /// <summary>
        /// Trigger element state change observers based on validation, and optionally show the constraint message
        /// </summary>
        private void ValidationTrigger(AnswerValidationResult validationResult, FormIndex index, bool showConstraintMessage = true, int repeatMinReq = 0)
        {
            // Resolves the tree element at the index and tells its observers whether it is valid
            // or invalid. Only invalid results can show a message.
            var el = this._fc.Instance.ResolveReference(index.GetReference());
            if (validationResult != AnswerValidationResult.OK)
            {
                el.AlertStateObservers(FormElementStateChange.Invalid);
                if (showConstraintMessage)
                {
                    var prompt = this._fc.GetQuestionPrompt(index);
                    this.ShowConstraintMessage(prompt, validationResult, repeatMinReq);
                }
            }
            else
            {
                el.AlertStateObservers(FormElementStateChange.Valid);
            }
        }
        #endregion

        private bool SaveDataToDisk(bool isComplete)
        {
            // Completed entries are validated before saving
            if (!this.SaveAnswersForCurrentScreen(isComplete))
            {
                return false;
            }

            // The step result is serialised into the entry, the auto-save text is cleared and the
            // entry is saved with isComplete. On success, a complete entry that will upload shows
            // the 'will upload' message; every other saved entry shows 'saved'.
            if (this.StepResult != null)
            {
                this.FormEntry.ResultJsv = this.StepResult.SerializeToString();
            }

            this.SetBusy(true, VirtualUI.T.Saving);
            this.FormEntry.SaveText = string.Empty;

            FormSaveToDisk fileSaver = new FormSaveToDisk();
            int saved = fileSaver.SaveForm(this, isComplete);
            this.SetBusy(false);

            switch (saved)
            {
                case SaveStatusSaved:
                    if (isComplete && !this.Model.Config.NoUpload)
                    {
                        this.ShowInfoMessage(VirtualUI.T.DataWillUpload, 3000);
                    }
                    else
                    {
                        this.ShowInfoMessage(VirtualUI.T.Saved, 3000);
                    }

                    return true;
                case SaveStatusError:
                    this.ShowAlert(VirtualUI.T.SaveError);
                    return false;
            }

            return false;
        }

        public void ShowConstraintMessage(FormEntryPrompt fep, AnswerValidationResult saveStatus, int repeatMinReq = 0)
        {
            string error = this.GetConstraintMessage(fep, saveStatus, true, repeatMinReq);
            this.ShowAlert(error);
        }

        /// <summary>
        /// Asks whether to add a repeat. It returns if a dialog is already showing, and in
        /// read-only mode it just moves on. Yes adds a repeat and moves into it. No returns to
        /// jumpBackToOnNo if one is given, and otherwise moves past the prompt. The wording depends
        /// on whether repeats already exist and whether the group has text.
        /// </summary>
        public void ShowRepeatDialog(FormIndex jumpBackToOnNo = null)
        {
            if (this.Page.Dialog.IsShowing)
            {
                return;
            }

            if (this.IsReadOnlyMode)
            {
                this.MoveNext();
                return;
            }

            string dialogTitle = string.Empty;
            string diagMessage = string.Empty;

            if (this._fc.LastRepeatCount > 0)
            {
                dialogTitle = this._fc.LastGroupText.IsNullOrEmpty() ? VirtualUI.T.AddGroup : string.Format(VirtualUI.T.AddGroupTitle, this._fc.LastGroupText);
                diagMessage = this._fc.LastGroupText.IsNullOrEmpty() ? VirtualUI.T.AddAnother : string.Format(VirtualUI.T.AddAnotherMessage, this._fc.LastGroupText);
            }
            else
            {
                dialogTitle = this._fc.LastGroupText.IsNullOrEmpty() ? VirtualUI.T.AddGroup : string.Format(VirtualUI.T.AddGroupTitle, this._fc.LastGroupText);
                diagMessage = this._fc.LastGroupText.IsNullOrEmpty() ? VirtualUI.T.AddGroup : string.Format(VirtualUI.T.AddGroupMessage, this._fc.LastGroupText);
            }

            this.Page.Dialog.Title = dialogTitle;
            this.Page.Dialog.Message = diagMessage;
            this.Page.Dialog.Option1 = VirtualUI.T.Yes;
            this.Page.Dialog.Option2 = VirtualUI.T.No;
            this.Page.Dialog.Option3 = null;
            this.Page.Dialog.OptionSelected = option =>
            {
                if (option == 0)
                {
                    try
                    {
                        this.NewRepeat();
                        this.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        this.ShowCriticalError(ex.Message, ex);
                    }
                }
                else
                {
                    if (jumpBackToOnNo != null)
                    {
                        this._fc.JumpToIndex(jumpBackToOnNo);
                        this.RefreshCurrentView();
                    }
                    else
                    {
                        this.MoveNext();
                    }
                }
            };

            this.Page.Dialog.Show();
        }

        /// <summary>
        /// Yes deletes the current repeat and then moves back a page; a failed delete shows a
        /// critical error and stays put. No refreshes the current view.
        /// </summary>
        public void ShowDeleteRepeatDialog()
        {
            if (this.Page.Dialog.IsShowing)
            {
                return;
            }

            var dialogTitle = this._fc.LastGroupText.IsNullOrEmpty() ? VirtualUI.T.DeleteRepeat : string.Format(VirtualUI.T.DeleteGroupTitle, this._fc.LastGroupText);

            this.Page.Dialog.Title = dialogTitle;
            this.Page.Dialog.Message = null;
            this.Page.Dialog.Option1 = VirtualUI.T.Yes;
            this.Page.Dialog.Option2 = VirtualUI.T.No;
            this.Page.Dialog.Option3 = null;
            this.Page.Dialog.OptionSelected = option =>
            {
                if (option == 0)
                {
                    try
                    {
                        this._fc.DeleteRepeat();
                    }
                    catch (Exception ex)
                    {
                        this.ShowCriticalError(ex.Message, ex);
                        return;
                    }

                    this.MovePrevious();
                }
                else
                {
                    this.RefreshCurrentView();
                }
            };
            this.Page.Dialog.Show();
        }

        /// <summary>
        /// History view goes straight back, and history edit goes through NoSaveAndExit. Models
        /// that ignore in-progress entries exit at once, deleting the entry unless it belongs to a
        /// task. Otherwise the user picks save and exit, exit without saving, or cancel, which does
        /// nothing.
        /// </summary>
        public void ShowQuitDialog()
        {
            if (this.Page.Dialog.IsShowing || this.Model == null)
            {
                return;
            }

            // Let people view history without upload dialog
            if (this.IsHistoryViewMode)
            {
                AppConfig.Navigation.QueueGoBack();
                return;
            }

            // Let people edit history without storing on disk dialog
            if (this.IsHistoryEditMode)
            {
                this.NoSaveAndExit();
                return;
            }

            if (this.Model.Config.IgnoreInProgressEntries)
            {
                if (this.FormEntry.TaskId == Guid.Empty)
                {
                    this.FormEntry.Delete(true);
                }

                this.SetExit();
                return;
            }

            this.Page.Dialog.Title = string.Format(VirtualUI.T.Quit, this.Title);
            this.Page.Dialog.Message = null;
            this.Page.Dialog.Option1 = VirtualUI.T.SaveAndExit;
            this.Page.Dialog.Option2 = VirtualUI.T.ExitWithoutSaving;
            this.Page.Dialog.Option3 = VirtualUI.T.Cancel;
            this.Page.Dialog.OptionSelected = option =>
            {
                if (option == 0)
                {
                    this.SaveAndExit();
                }
                else if (option == 1)
                {
                    this.NoSaveAndExit();
                }
            };

            this.Page.Dialog.Show();
        }

        /// <summary>
        /// Confirming deletes a new entry and exits; an existing entry is kept. The dialog is
        /// dismissed before either choice is acted on.
        /// </summary>
        public void ShowConfirmNoSaveDialog()
        {
            if (this.Page.Dialog.IsShowing)
            {
                return;
            }

            this.Page.Dialog.Title = this.IsHistoryEditMode ? VirtualUI.T.ConfirmHistoryExit : VirtualUI.T.ConfirmExit;
            this.Page.Dialog.Message = this.IsHistoryEditMode ? VirtualUI.T.ConfirmExitHistoryMessage : VirtualUI.T.ConfirmExitMessage;

            this.Page.Dialog.Option1 = VirtualUI.T.YesExit;
            this.Page.Dialog.Option2 = VirtualUI.T.Cancel;
            this.Page.Dialog.Option3 = null;
            this.Page.Dialog.OptionSelected = option =>
            {
                this.Page.Dialog.Dismiss();
                if (option == 0)
                {
                    if (this.FormEntry != null && !this.IsExistingEntry)
                    {
                        this.FormEntry.Delete(true);
                    }

                    this.SetExit();
                }
            };

            this.Page.Dialog.Show();
        }

        #region RefreshView
        /// <summary>
        /// TextID of a question to scroll to after the next view change; SetCurrentView clears it
        /// once used.
        /// </summary>
        public string ScrollToTextID { get; set; }

        /// <summary>
        /// Shows the view for the current event, stepping back over repeat prompts and layout groups.
        /// </summary>
        /// <param name="animation">An animation for the transition. Defaults to fade.</param>
        public virtual void RefreshCurrentView(TransitionAnimation animation = TransitionAnimation.Fade)
        {
            // Outside tables, the controller steps back over repeat prompts, repeats and
            // layout-only groups to an event that has a view. A failed view build leaves the old
            // view in place, and busy is cleared either way.
            int evt = this._fc.Event;
            if (!this.CurrentTableStack.Any())
            {
                while (evt == EventPromptNewRepeat || (evt == EventGroup && !this._fc.IndexIsInFieldList) || evt == EventRepeat)
                {
                    evt = this._fc.StepToPreviousEvent();
                }
            }

            var view = this.CreateView(evt);
            if (view != null)
            {
                this.SetCurrentView(view, animation);
            }

            base.SetBusy(false, null, true);
        }

        /// <summary>
        /// Sets the content view with the given transition, also controls the forward back button visibility
        /// </summary>
        /// <param name="view">The view to use as content.</param>
        /// <param name="animation">An animation for the transition.</param>
        public void SetCurrentView(VLayout view, TransitionAnimation animation)
        {
            // navigation disabled
            bool disableForm = this._fc.FormDef.Attributes.ContainsKey("disableNav");
            // The 'disableNav' attribute hides both directions unless the support login forces the
            // buttons on. End, validation and table views allow only Previous. The start page, or
            // the first page when the splash is hidden, allows only Next.
            if (AppConfig.SupportLogin?.AlwaysShowFormNavButtons ?? false)
            {
                disableForm = false;
            }

            if (disableForm)
            {
                this.ShowNext = false;
                this.ShowPrevious = false;
            }
            else if (view is FormEndVView || view is FormValidationVView || this.CurrentTableStack.Any())
            {
                this.ShowNext = false;
                this.ShowPrevious = true;
            }
            else if (view is FormStartVView || (this.Model.Config.HideSplash && this._fc.FormIndex.Equals(this._firstQuestionIndex)))
            {
                this.ShowNext = true;
                this.ShowPrevious = false;
            }
            else
            {
                this.ShowNext = true;
                this.ShowPrevious = true;
            }

            this.SetNavBar();

            if (this.ShowPagesTab)
            {
                // This will detach elements in the scroller, so the subsequent scrollTo Animation works!
                this.SetPagesTab();
            }

            this.Page.SetContent(view, animation);
            if (this.ShowPagesTab)
            {
                this.Page.AttachTabs?.Invoke(); // Set it to attach when the transition completes!!!
            }

            // A remembered question is scrolled into view. When returning to a table widget from a
            // row, the remembered row is used, clamped to the last row. Example: row 7 on a table
            // with 5 rows scrolls to row 4.
            if (view is FormWidgetHostVView host && this.ScrollToTextID.HasValue())
            {
                var focusWidget = this.CurrentWidgets.FirstOrDefault(w => w.Model.TextID.FastEqualsIgnoreCase(this.ScrollToTextID, false));
                if (focusWidget != null)
                {
                    var fw = host.Widgets.FirstOrDefault(w => (object)w == (object)focusWidget.GetVWidget());
                    if (fw != null)
                    {
                        if (fw is TableSectionVWidget tsw && this._lastTableRowIdx != -1 && tsw.Rows.Count > 0)
                        {
                            if (this._lastTableRowIdx > tsw.Rows.Count - 1)
                            {
                                this._lastTableRowIdx = tsw.Rows.Count - 1;
                            }

                            host.WidgetScroller.ScrollTo(tsw.Rows[this._lastTableRowIdx]);
                        }
                        else
                        {
                            host.WidgetScroller.ScrollTo(fw);
                        }
                    }
                }

                this.ScrollToTextID = string.Empty;
            }

            // The list is emptied afterwards, so a widget's request runs again only if
            // CreateWidgetPR adds it for a later view.
            foreach (var restWidget in this._onLoadRestWidgets)
            {
                restWidget.TryExecuteRequest();
            }

            this._onLoadRestWidgets.Clear();
        }
        #endregion

        #region Widgets & Views

        /// <summary>
        /// One-shot action that OnResume runs and then clears.
        /// </summary>
        private Action _onNextResume;

        /// <summary>
        /// Turns an event into a view. It returns null after a failure, or when a repeat prompt is
        /// handed to a dialog or another move. With the splash hidden, or in history edit, the
        /// start of the form is skipped to the first question, the end, or a field-list group with
        /// questions. An unknown event also gets the start view.
        /// </summary>
        private VLayout CreateView(int evt)
        {
            try
            {
                if (this.IsHistoryEditMode || this.Model.Config.HideSplash)
                {
                    if (evt == EventBeginningOfForm)
                    {
                        evt = -1;
                        while (evt != EventEndOfForm)
                        {
                            evt = this._fc.StepToNextEvent(true);
                            // Each stepped index is stored, so the remembered first page is the
                            // index where the loop stops.
                            this._firstQuestionIndex = this._fc.FormIndex;
                            if (evt == EventQuestion
                                || evt == EventEndOfForm
                                || (evt == EventGroup
                                    && this._fc.IndexIsInFieldList
                                    && this._fc.GetQuestionPrompts().Length != 0))
                            {
                                break;
                            }

                            // A repeat prompt met before any page is handled by a dialog or
                            // another move, and no view is returned here.
                            if (evt == EventPromptNewRepeat)
                            {
                                var result = this.HandleRepeatMinMax();
                                if (result == RepeatMinMaxResult.None)
                                {
                                    this.ShowRepeatDialog();
                                }
                                else
                                {
                                    this.MoveNext();
                                }

                                return null;
                            }
                        }
                    }
                }

                // Captured before ResetWidgets replaces the widgets. When the old page held the
                // current step, end-of-form validation checks only up to that page's last widget.
                var currentPage = this.CurrentWidgets?.Any(w => w.Model.IsCurrentStep) != true ? null : this.CurrentWidgets.Last().Model.FormIndex;
                this.ResetWidgets();

                switch (evt)
                {
                    case EventBeginningOfForm:
                        return this.GenerateStartView();
                    case EventEndOfForm:
                        var invalidFields = this.ValidateForm(currentPage);
                        if (invalidFields.Count > 0)
                        {
                            this.InvalidFields = invalidFields;
                            return this.GenerateValidationView();
                        }

                        return this.GenerateEndView();
                    case EventGroup:
                    case EventQuestion:
                        // Widgets are created for every question prompt of the page.
                        // CreateWidgetPR may return null, and that question then gets no widget.
                        var questions = this._fc.GetQuestionPrompts();
                        foreach (var question in questions)
                        {
                            var widgetPR = this.CreateWidgetPR(question);
                            if (widgetPR != null)
                            {
                                widgetPR.Initialise();
                                this.CurrentWidgets.Add(widgetPR);
                            }
                        }

                        return this.GenerateFormPageView();
                    default:
                        AppConfig.Logger.Error("Attempted to create a view for unsupported event: " + evt);
                        return this.GenerateStartView();
                }
            }
            catch (Exception ex)
            {
                this.ShowCriticalError(ex.Message, ex);
            }

            return null;
        }

        /// <summary>
        /// Picks a presenter from the control type, then from the data type and appearance. Most
        /// appearances compare ignoring case; 'inline' for barcodes and 'datasource' for select-one
        /// compare exactly. Unknown types fall back to StringWidgetPR.
        /// </summary>
        private IFormWidgetPresenter CreateWidgetPR(FormEntryPrompt fep)
        {
            var appearance = fep.AppearanceHint ?? string.Empty;
            switch (fep.ControlType)
            {
                case ControlInput:
                    switch (fep.DataType)
                    {
                        case DataTypeDateTime:
                            return new DateTimeWidgetPR(fep, this);
                        case DataTypeDate:
                            return new DateWidgetPR(fep, this);
                        case DataTypeTime:
                            return new TimeWidgetPR(fep, this);
                        case DataTypeDecimal:
                            return new DecimalWidgetPR(fep, this);
                        case DataTypeInteger:
                        case DataTypeLong:
                            return new IntegerWidgetPR(fep, this);
                        case DataTypeGeoPoint:
                            return new GeoPointWidgetPR(fep, this);
                        case DataTypeBarcode:
                            // The inline barcode widget is used everywhere except Windows, which
                            // gets the capture widget.
                            return appearance.Equals("inline") && VirtualUI.D.OS != DeviceOS.Windows ? new BarcodeInlineWidgetPR(fep, this) : new BarcodeCaptureWidgetPR(fep, this);
                        case DataTypeText:
                            if (appearance.Equals("numbers", StringComparison.CurrentCultureIgnoreCase))
                            {
                                return new IntegerWidgetPR(fep, this);
                            }

                            if (appearance.Equals("nfc", StringComparison.CurrentCultureIgnoreCase))
                            {
                                return new NFCWidgetPR(fep, this);
                            }

                            if (appearance.Equals("step", StringComparison.CurrentCultureIgnoreCase))
                            {
                                return new StepWidgetPR(fep, this);
                            }

                            if (appearance.Equals("action", StringComparison.CurrentCultureIgnoreCase))
                            {
                                return new ActionWidgetPR(fep, this);
                            }

                            if (appearance.Equals("rest", StringComparison.CurrentCultureIgnoreCase))
                            {
                                RestWidgetPR vm = new RestWidgetPR(fep, this);
                                // REST widgets with a default Event are queued so SetCurrentView
                                // can run their requests.
                                if (vm.Event == default)
                                {
                                    this._onLoadRestWidgets.Add(vm);
                                }

                                return vm;
                            }

                            if (appearance.Equals("ocr", StringComparison.CurrentCultureIgnoreCase))
                            {
                                return new OCRWidgetPR(fep, this);
                            }

                            return new StringWidgetPR(fep, this);
                        default:
                            return new StringWidgetPR(fep, this);
                    }

                case ControlImage:
                    if (appearance.Equals("gallery", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return new GalleryMediaWidgetPR(fep, this);
                    }

                    if (appearance.Equals("sketch", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return new SketchWidgetPR(fep, this);
                    }

                    if (appearance.Equals("signature", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return new SignatureWidgetPR(fep, this);
                    }

                    if (appearance.Equals("qr", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return new QRWidgetPR(fep, this);
                    }

                    return new ImageWidgetPR(fep, this);
                case ControlAudio:
                    return new AudioWidgetPR(fep, this);
                case ControlVideo:
                    return new VideoWidgetPR(fep, this);
                case ControlSelectOne:
                    // The choices are read and the value discarded. No widget is created, so
                    // CreateView adds nothing for this question.
                    if (appearance.Equals("datasource"))
                    {
                        _ = fep.SelectChoices;
                        return null;
                    }

                    return new ChoicesSuperWidgetPR(fep, this);
                case ControlSelectMulti:
                    return new ChoicesSuperWidgetPR(fep, this);
                // Table data shows as a table, as a gallery, or otherwise as a section.
                case ControlTableData:
                    if (appearance.Equals("table", StringComparison.CurrentCultureIgnoreCase))
                    {
                        return new TableSectionWidgetPR(fep, this);
                    }

                    return appearance.Equals("gallery", StringComparison.CurrentCultureIgnoreCase)
                        ? new GalleryWidgetPR(fep, this)
                        : (IFormWidgetPresenter)new SectionWidgetPR(fep, this);
                case ControlFile:
                    return new FileWidgetPR(fep, this);
                default:
                    return new StringWidgetPR(fep, this);
            }
        }

        /// <summary>
        /// Disposes the current widgets and starts a new list while page updates are paused. Resume
        /// runs even if a dispose throws.
        /// </summary>
        private void ResetWidgets()
        {
            // Suspend UI changes while resetting active widgets
            this.Page.Batcher.Pause();

            try
            {
                if (this.CurrentWidgets != null)
                {
                    foreach (var widget in this.CurrentWidgets)
                    {
                        widget.Dispose();
                    }
                }

                this.CurrentWidgets = new List<IFormWidgetPresenter>();
            }
            finally
            {
                this.Page.Batcher.Resume();
            }
        }

        #endregion

        #region Dispose, ToString

        /// <summary>
        /// Releases the widgets before dropping the entry, the model and the controller. After
        /// this, EvalContext falls back to the base context.
        /// </summary>
        public override void Dispose()
        {
            // Release our widgets ...
            this.ResetWidgets();

            // Dereference everything
            this.FormEntry = null;
            this.Model = null;

            this._fc = null;
            base.Dispose();
        }

        /// <summary>
        /// Produces text such as 'FormPR: Def=Title[Id], PId=ProviderId, Curr=' followed by the
        /// first widget's question text. Fields are empty when there is no model or no widget.
        /// </summary>
        public override string ToString()
        {
            var qVal = string.Empty;
            if (this.CurrentWidgets != null && this.CurrentWidgets.Count > 0 && this.CurrentWidgets[0].Model != null)
            {
                qVal = this.CurrentWidgets[0].Model.QuestionText;
            }

            return string.Format("FormPR: Def={0}[{1}], PId={2}, Curr={3}",
                this.Model != null ? this.Title : string.Empty,
                this.Model != null ? this.Model.Id.ToString() : string.Empty,
                this.Model != null ? this.Model.ProviderId.ToString() : string.Empty,
                qVal);
        }

        #endregion
    }
}
