using System.Globalization;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Formmanager.View;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;

namespace NRosa.Form.Api
{
    /// <summary>
    /// A question at one position of the form together with its instance node: its answer, its
    /// texts, choices, styles and buttons, its read-only and required state, and the formula
    /// helpers its widget evaluates with the node as context. A registered widget hears the
    /// node's state changes.
    /// </summary>
    public class FormEntryPrompt : FormEntryCaption, IFormElementStateListener
    {
        /// <summary>
        /// Number of buttons an action or step question can have (btnText0 .. btnText4).
        /// </summary>
        private const int ButtonCount = 5;

        private bool _forceReadOnly;
        private IQuestionWidget _widget;
        private List<TreeElement> _filterFields;
        private List<SelectChoice> _selectChoices;
        private FormElementBase _parentTableOrGallery;
        private bool _parentTableOrGalleryFound;
        private List<ScreenDesignInteraction> _interactions;
        private List<string> _btnColors;
        private List<string> _btnBgColors;
        private List<ScreenDesignFontStyle> _btnStyles;

        public TreeElement mTreeElement;

        public FormEntryPrompt()
        {
        }

        /// <summary>
        /// With readOnly (the whole form is only viewed) the question is read-only whatever its
        /// node says.
        /// </summary>
        public FormEntryPrompt(FormDef form, FormIndex index, bool readOnly)
            : base(form, index)
        {
            if (!(element is QuestionDef))
            {
                throw new ArgumentException("There is no question at this position of the form.");
            }
            _forceReadOnly = readOnly;
            mTreeElement = form.Instance.ResolveReference(index.GetReference());
        }

        /// <summary>
        /// Index of the table or gallery repeat shown by this question, when it is on a field
        /// list (set by FormController.GetQuestionPrompts).
        /// </summary>
        public FormIndex TableIndex { get; set; }

        /// <summary>
        /// Culture the answer text of a decimal question is written in.
        /// </summary>
        public CultureInfo DisplayCulture { get; set; }

        public QuestionDef Question
        {
            get { return (QuestionDef)element; }
        }

        public int ControlType
        {
            get { return Question.ControlType; }
        }

        /// <summary>
        /// One of the Constants.DATATYPE_* codes of the node.
        /// </summary>
        public int DataType
        {
            get { return mTreeElement.DataType; }
        }

        /// <summary>
        /// The stored answer; a selection without its choice gets the question's choice of that
        /// value attached.
        /// </summary>
        public IAnswerData AnswerValue
        {
            get
            {
                IAnswerData value = mTreeElement?.GetValue();
                if (value?.Value is Selection selection)
                {
                    AttachChoice(selection);
                }
                else if (value?.Value is List<Selection> selections)
                {
                    foreach (Selection s in selections)
                    {
                        AttachChoice(s);
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// The answer as text: the display text of the chosen choices (comma separated for
        /// several), a decimal in DisplayCulture when set, otherwise the answer's display text;
        /// null when there is no answer.
        /// </summary>
        public string AnswerText
        {
            get
            {
                IAnswerData value = AnswerValue;
                if (value == null)
                {
                    return null;
                }
                if (value.Value is Selection selection)
                {
                    return GetSelectionText(selection);
                }
                if (value.Value is List<Selection> selections)
                {
                    return string.Join(", ", selections.Select(GetSelectionText));
                }
                if (value is DecimalData && DisplayCulture != null)
                {
                    return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture).ToString(DisplayCulture);
                }
                return value.GetDisplayText();
            }
        }

        /// <summary>
        /// Read-only because the form is only viewed, or because the node is.
        /// </summary>
        public bool IsReadOnly
        {
            get { return _forceReadOnly || IsReadOnlyIgnoreForce; }
        }

        /// <summary>
        /// Read-only because the node is (readonly bind or condition), even when the form is only
        /// viewed; media can still be played then.
        /// </summary>
        public bool IsReadOnlyIgnoreForce
        {
            get { return mTreeElement == null || !mTreeElement.IsEnabled(); }
        }

        public bool IsRequired
        {
            get { return mTreeElement != null && mTreeElement.IsRequired(); }
        }

        /// <summary>
        /// The label as written, before outputs and placeholders are filled in.
        /// </summary>
        public string LongTextRaw
        {
            get { return GetLocalizedText(TextID, "long", element.LabelInnerText); }
        }

        /// <summary>
        /// The hint, filled in.
        /// </summary>
        public string HelpText
        {
            get { return FillText(HelpTextRaw, null); }
        }

        /// <summary>
        /// The hint as written.
        /// </summary>
        public string HelpTextRaw
        {
            get { return GetLocalizedText(Question.HelpTextID, null, Question.HelpInnerText); }
        }

        public ScreenDesignFontStyle HintStyle
        {
            get { return element.FromJsonAttribute<ScreenDesignFontStyle>("hintStyle"); }
        }

        /// <summary>
        /// The message of the node's constraint (jr:constraintMsg), filled in; null when there is
        /// none.
        /// </summary>
        public string ConstraintText
        {
            get
            {
                Constraint constraint = mTreeElement == null ? null : form.GetConstraint(mTreeElement.GetRef());
                return FillText(constraint?.GetConstraintMessage(form), null);
            }
        }

        /// <summary>
        /// The designer's message for an invalid answer ("invalidText").
        /// </summary>
        public string InvalidMessage
        {
            get { return FillText(GetTranslatedAttribute("invalidText"), null); }
        }

        /// <summary>
        /// The text shown in an empty answer box ("placeholder").
        /// </summary>
        public string PlaceholderText
        {
            get { return FillText(GetTranslatedAttribute("placeholder"), null); }
        }

        /// <summary>
        /// File name of the media the question shows: the "mediafile" attribute, else the file of
        /// the label's image text.
        /// </summary>
        public string MediaFileName
        {
            get
            {
                string fileName = element.GetAttributeValue("mediafile");
                if (string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(TextID))
                {
                    string image = form.GetIText(TextID, "image");
                    fileName = string.IsNullOrEmpty(image) ? null : Path.GetFileName(image);
                }
                return fileName;
            }
        }

        /// <summary>
        /// The nearest group above the question that is shown as a table or a gallery; null when
        /// there is none.
        /// </summary>
        public FormElementBase ParentTableOrGallery
        {
            get
            {
                if (!_parentTableOrGalleryFound)
                {
                    List<int> indexes = new List<int>();
                    List<int> multiplicities = new List<int>();
                    List<FormElementBase> elements = new List<FormElementBase>();
                    form.CollapseIndex(index, indexes, multiplicities, elements);
                    for (int i = elements.Count - 2; i >= 0 && _parentTableOrGallery == null; i--)
                    {
                        if (elements[i].IsTableWidget || elements[i].IsGalleryWidget)
                        {
                            _parentTableOrGallery = elements[i];
                        }
                    }
                    _parentTableOrGalleryFound = true;
                }
                return _parentTableOrGallery;
            }
        }

        /// <summary>
        /// The choices the question offers now. With a data source and row filters, the rows that
        /// pass the filters (the "alwaysshowvalue" row always does); otherwise all of the
        /// question's choices. The list is kept (widgets sort it in place) until the filters or
        /// the choices change.
        /// </summary>
        public List<SelectChoice> SelectChoices
        {
            get
            {
                if (_selectChoices == null)
                {
                    _selectChoices = LoadSelectChoices();
                }
                return _selectChoices;
            }
        }

        public bool HasDataSourceFilters
        {
            get { return Question.DataSource != null && Question.DataSourceFilters.Count > 0; }
        }

        /// <summary>
        /// True for the step question of the workflow's current step: the step named by the
        /// STEP-CURRENT value, or the form's first step when no step has been taken.
        /// </summary>
        public bool IsCurrentStep
        {
            get
            {
                if (!IsStep(element))
                {
                    return false;
                }
                string current = null;
                form.exprEvalContext?.BuiltInValues?.TryGetValue("STEP-CURRENT", out current);
                if (!string.IsNullOrEmpty(current))
                {
                    return string.Equals(current, DataName, StringComparison.OrdinalIgnoreCase);
                }
                return FindFirstStep(form) == element;
            }
        }

        /// <summary>
        /// The interactions of buttons 0 to 4 ("interaction0".., the first falling back to
        /// "interaction"); a button without one gets an empty interaction.
        /// </summary>
        public List<ScreenDesignInteraction> Interactions
        {
            get
            {
                if (_interactions == null)
                {
                    _interactions = Enumerable.Range(0, ButtonCount)
                        .Select(i => element.FromJsonAttribute<ScreenDesignInteraction>(ButtonAttributeName("interaction", i))
                            ?? (i == 0 ? element.FromJsonAttribute<ScreenDesignInteraction>("interaction") : null)
                            ?? new ScreenDesignInteraction())
                        .ToList();
                }
                return _interactions;
            }
        }

        /// <summary>
        /// Colours of buttons 0 to 4 ("btnColor0".., the first falling back to "btnColor"); null
        /// where not set.
        /// </summary>
        public List<string> BtnColors
        {
            get
            {
                if (_btnColors == null)
                {
                    _btnColors = Enumerable.Range(0, ButtonCount)
                        .Select(i => element.GetAttributeValue(ButtonAttributeName("btnColor", i)) ?? (i == 0 ? element.GetAttributeValue("btnColor") : null))
                        .ToList();
                }
                return _btnColors;
            }
        }

        /// <summary>
        /// Background colours of buttons 0 to 4 ("btnBgColor0"..); null where not set.
        /// </summary>
        public List<string> BtnBgColors
        {
            get
            {
                if (_btnBgColors == null)
                {
                    _btnBgColors = Enumerable.Range(0, ButtonCount)
                        .Select(i => element.GetAttributeValue(ButtonAttributeName("btnBgColor", i)))
                        .ToList();
                }
                return _btnBgColors;
            }
        }

        /// <summary>
        /// Font styles of buttons 0 to 4 ("btnStyle0".., the first falling back to "btnStyle"); a
        /// default style where not set.
        /// </summary>
        public List<ScreenDesignFontStyle> BtnStyles
        {
            get
            {
                if (_btnStyles == null)
                {
                    _btnStyles = Enumerable.Range(0, ButtonCount)
                        .Select(i => element.FromJsonAttribute<ScreenDesignFontStyle>(ButtonAttributeName("btnStyle", i))
                            ?? (i == 0 ? element.FromJsonAttribute<ScreenDesignFontStyle>("btnStyle") : null)
                            ?? new ScreenDesignFontStyle())
                        .ToList();
                }
                return _btnStyles;
            }
        }

        /// <summary>
        /// Text of button i ("btnText0".., the first falling back to "btnText") in the current
        /// language, filled in; null when the button has none.
        /// </summary>
        public string GetBtnText(int i)
        {
            if (i < 0 || i >= ButtonCount)
            {
                return null;
            }
            string text = GetTranslatedAttribute(ButtonAttributeName("btnText", i));
            if (text == null && i == 0)
            {
                text = GetTranslatedAttribute("btnText");
            }
            return FillText(text, null);
        }

        public string GetDisplayTextForChoice(SelectChoice choice, RowDisplayPosition at)
        {
            return Question.GetDisplayTextForChoice(choice, form, at);
        }

        /// <summary>
        /// The colour in the attribute as "#rrggbb"; dflt when it is not set or transparent.
        /// </summary>
        public string GetColorHexFromAttribute(string name, string dflt)
        {
            string hex = element.GetAttributeValue(name).NormaliseColorHex();
            return hex == null ? dflt : "#" + hex;
        }

        /// <summary>
        /// Whether the label goes beside the answer rather than above it: "Horizontal" layouts
        /// always, "Horizontal (Tablets Only)" on tablets.
        /// </summary>
        public bool LayoutHorizontal(bool isTablet)
        {
            string layout = element.GetAttributeValue("layout");
            if (string.Equals(layout, FormDesign.Constants.Layout.Horizontal, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return isTablet && string.Equals(layout, FormDesign.Constants.Layout.HorizontalTabletsOnly, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The formula's result as text, with the question's node as context.
        /// </summary>
        public string EvalFormula(string formula)
        {
            return EvalFormula(formula, null);
        }

        /// <summary>
        /// The formula's result as text, with reference (the question's node when null) as
        /// context; {{data name}} placeholders are replaced by the answers first.
        /// </summary>
        public string EvalFormula(string formula, TreeReference reference)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return string.Empty;
            }
            return form.EvalExpression(PrepareFormula(formula), reference ?? ContextRef);
        }

        public bool EvalFormulaBool(string formula)
        {
            if (string.IsNullOrEmpty(formula))
            {
                return false;
            }
            return form.EvalExpressionBool(PrepareFormula(formula), ContextRef);
        }

        /// <summary>
        /// The text with its {{data name}} and {( )} placeholders filled in, with reference (the
        /// question's node when null) as context.
        /// </summary>
        public string EvalText(string text, TreeReference reference = null)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return form.EvalText(text, reference ?? ContextRef, index);
        }

        /// <summary>
        /// Lets the widget hear the state changes of the question's node (and, for a question
        /// with row filters, a Filter change when a field the filters read changes).
        /// </summary>
        public void Register(IQuestionWidget widget)
        {
            Unregister();
            _widget = widget;
            mTreeElement?.RegisterStateObserver(this);
            if (HasDataSourceFilters)
            {
                _filterFields = GetFilterFields();
                foreach (TreeElement field in _filterFields)
                {
                    field.RegisterStateObserver(this);
                }
            }
        }

        public void Unregister()
        {
            mTreeElement?.UnregisterStateObserver(this);
            if (_filterFields != null)
            {
                foreach (TreeElement field in _filterFields)
                {
                    field.UnregisterStateObserver(this);
                }
                _filterFields = null;
            }
            _widget = null;
        }

        void IFormElementStateListener.FormElementStateChanged(TreeElement question, FormElementStateChange changeFlag)
        {
            if (question != mTreeElement)
            {
                // A field read by the row filters: only a new answer changes the choices.
                if (changeFlag != FormElementStateChange.None)
                {
                    return;
                }
                changeFlag = FormElementStateChange.Filter;
            }
            if (changeFlag == FormElementStateChange.Filter || changeFlag == FormElementStateChange.Choices || changeFlag == FormElementStateChange.Reload)
            {
                _selectChoices = null;
            }
            _widget?.RefreshWidget(changeFlag);
        }

        void IFormElementStateListener.FormElementStateChanged(FormElementBase question, FormElementStateChange changeFlag)
        {
            _widget?.RefreshWidget(changeFlag);
        }

        protected override TreeReference ContextRef
        {
            get { return mTreeElement?.GetRef() ?? base.ContextRef; }
        }

        private List<SelectChoice> LoadSelectChoices()
        {
            QuestionDef question = Question;
            IDataSource dataSource = question.DataSource;
            List<SelectChoice> choices = question.Choices ?? dataSource?.Choices;
            List<RowFormula> filters = dataSource == null ? null : question.DataSourceFilters;
            if (filters == null || filters.Count == 0 || !form.InitializeDataSourceFilters(mTreeElement, filters, dataSource as FormulaDataSource))
            {
                return choices ?? new List<SelectChoice>();
            }
            string alwaysShow = question.AlwaysShowValueAttr;
            List<string> alwaysShowValues = string.IsNullOrEmpty(alwaysShow) ? null : new List<string> { alwaysShow };
            List<SelectChoice> filtered = dataSource.FilterChoices(filters, alwaysShowValues, question.ValueColumn, null);
            if (choices == null || ReferenceEquals(choices, dataSource.Choices))
            {
                return filtered;
            }
            // The question has its own copies of the rows (with its value and display columns):
            // keep those of the rows that passed.
            HashSet<int> passed = new HashSet<int>(filtered.Select(c => c.Index));
            return choices.Where(c => passed.Contains(c.Index)).ToList();
        }

        /// <summary>
        /// The nodes of the fields the row filters read, taken in this question's repeat instance
        /// when they are repeated.
        /// </summary>
        private List<TreeElement> GetFilterFields()
        {
            List<TreeElement> fields = new List<TreeElement>();
            foreach (RowFormula filter in Question.DataSourceFilters)
            {
                IEnumerable<string> names = !string.IsNullOrEmpty(filter.Formula)
                    ? FormulaUtils.GetDataNamesInExpr(filter.Formula)
                    : string.IsNullOrEmpty(filter.DataName) ? Enumerable.Empty<string>() : new[] { FormulaUtils.EnsureDataName(filter.DataName) };
                foreach (string name in names)
                {
                    TreeReference reference = form.Instance.GetRefForDataName(name);
                    if (reference != null && reference.IsAmbiguous())
                    {
                        reference = reference.Contextualize(ContextRef);
                    }
                    TreeElement field = reference == null ? null : form.Instance.ResolveReference(reference);
                    if (field != null && field != mTreeElement && !fields.Contains(field))
                    {
                        fields.Add(field);
                    }
                }
            }
            return fields;
        }

        private string PrepareFormula(string formula)
        {
            return FormulaUtils.DataNameRegex.IsMatch(formula) ? form.ReplaceDataNames(formula, index, true) : formula;
        }

        private void AttachChoice(Selection selection)
        {
            if (selection.choice == null)
            {
                SelectChoice choice = Question.GetChoiceForValue(selection.GetValue());
                if (choice != null)
                {
                    selection.AttachChoice(choice);
                }
            }
        }

        private string GetSelectionText(Selection selection)
        {
            string text = selection.choice == null ? null : GetDisplayTextForChoice(selection.choice, RowDisplayPosition.Title);
            return string.IsNullOrEmpty(text) ? selection.GetValue() : text;
        }

        /// <summary>
        /// A text attribute of the designer in the current language. The attribute holds a
        /// translation text: JSON ({"eng": "..", "fra": ".."}) or "default|fra:texte"; the default
        /// (eng) text is used when the language has none. Null when the attribute is not set.
        /// </summary>
        private string GetTranslatedAttribute(string name)
        {
            string value = element.GetAttributeValue(name);
            if (value == null)
            {
                return null;
            }
            ScreenDesignTranslationText texts = value.TrimStart().StartsWith("{")
                ? element.FromJsonAttribute<ScreenDesignTranslationText>(name)
                : new ScreenDesignTranslationText(value);
            if (texts == null)
            {
                return value;
            }
            string locale = form.GetLocalizer()?.GetLocale();
            return locale != null && texts.TryGetValue(locale, out string text) && !string.IsNullOrEmpty(text) ? text : texts.GetDefaultText();
        }

        private static string ButtonAttributeName(string prefix, int i)
        {
            return prefix + i.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsStep(FormElementBase e)
        {
            return e is QuestionDef && string.Equals(e.AppearanceAttr, "step", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first step question of the form in body order; null when there is none.
        /// </summary>
        private static FormElementBase FindFirstStep(FormElementBase parent)
        {
            if (parent.Children == null)
            {
                return null;
            }
            foreach (FormElementBase child in parent.Children)
            {
                FormElementBase step = IsStep(child) ? child : FindFirstStep(child);
                if (step != null)
                {
                    return step;
                }
            }
            return null;
        }
    }
}
