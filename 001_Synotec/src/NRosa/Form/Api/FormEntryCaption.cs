using NRosa.Core.Model;
using NRosa.Core.Model.Instance;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Presenters;

namespace NRosa.Form.Api
{
    /// <summary>
    /// What the form shows for one position: the element there (a group, repeat or question),
    /// its texts in the current language with their outputs and {{data name}} placeholders filled
    /// in, its style, and repeat and page details.
    /// </summary>
    public class FormEntryCaption
    {
        protected FormDef form;
        protected FormIndex index;
        protected FormElementBase element;

        public FormEntryCaption()
        {
        }

        /// <summary>
        /// The beginning and end of the form stand for the form itself.
        /// </summary>
        public FormEntryCaption(FormDef form, FormIndex index)
        {
            this.form = form;
            this.index = index;
            element = index != null && index.IsInForm() ? form.GetChild(index) : form;
        }

        public FormIndex FormIndex
        {
            get { return index; }
        }

        public FormElementBase FormElement
        {
            get { return element; }
        }

        public string AppearanceHint
        {
            get { return element?.AppearanceAttr; }
        }

        /// <summary>
        /// True for a group whose questions are all shown on one screen.
        /// </summary>
        public bool IsPage
        {
            get { return element is GroupDef group && group.IsPage; }
        }

        public bool IsGalleryWidget
        {
            get { return element != null && element.IsGalleryWidget; }
        }

        /// <summary>
        /// True for a repeat.
        /// </summary>
        public bool HasRepeats
        {
            get { return element is GroupDef group && group.GetRepeat(); }
        }

        /// <summary>
        /// Number of instances the repeat at this position has.
        /// </summary>
        public int NumRepetitions
        {
            get
            {
                TreeReference reference = form.GetChildInstanceRef(index);
                TreeElement parent = form.Instance.ResolveReference(reference.GetParentRef());
                return parent == null ? 0 : parent.GetChildMultiplicity(reference.GetNameLast());
            }
        }

        /// <summary>
        /// Zero-based repeat instance of the element at this position; -1 when it is not a
        /// repeat.
        /// </summary>
        public int Multiplicity
        {
            get { return index.GetXElementMultiplicity(); }
        }

        public string TextID
        {
            get { return element?.TextID; }
        }

        /// <summary>
        /// Name of the instance node the element stands for.
        /// </summary>
        public string DataName
        {
            get
            {
                TreeReference reference = index != null && index.IsInForm() ? index.GetReference() : null;
                return reference != null ? reference.GetNameLast() : element?.Bind?.TreeRef?.GetNameLast();
            }
        }

        public string BgColor
        {
            get { return element?.BgColor; }
        }

        public ScreenDesignFontStyle LabelStyle
        {
            get { return element?.LabelStyle; }
        }

        /// <summary>
        /// The label, filled in for this position.
        /// </summary>
        public string QuestionText
        {
            get { return GetQuestionText(TextID, null); }
        }

        /// <summary>
        /// The label, filled in for this position (the same text as QuestionText).
        /// </summary>
        public string LongText
        {
            get { return QuestionText; }
        }

        /// <summary>
        /// When the page checks its answers: "validationMode" gives Inline or EndOfForm (any
        /// case); without it the old "skipValidation" flag means EndOfForm.
        /// </summary>
        public ValidationMode ValidationMode
        {
            get
            {
                string mode = element?.GetAttributeValue("validationMode");
                if (!string.IsNullOrWhiteSpace(mode) && Enum.TryParse(mode.Trim(), true, out ValidationMode parsed))
                {
                    return parsed;
                }
                return element != null && element.GetAttributeValueBool("skipValidation") ? ValidationMode.EndOfForm : ValidationMode.Inline;
            }
        }

        public void SetForm(FormDef f)
        {
            form = f;
        }

        public void SetElement(FormElementBase e)
        {
            element = e;
        }

        /// <summary>
        /// The label with that itext id in the current language (its "long" form, else its
        /// default form; the element's plain label when there is no id or no text), filled in
        /// with reference as context (this position's node when null).
        /// </summary>
        public string GetQuestionText(string textId, TreeReference reference)
        {
            return FillText(GetLocalizedText(textId, "long", element?.LabelInnerText), reference);
        }

        /// <summary>
        /// The text with that itext id in the current language: the given form (when not null),
        /// then the default form; fallback when there is no id or no text.
        /// </summary>
        protected string GetLocalizedText(string textId, string textForm, string fallback)
        {
            if (string.IsNullOrEmpty(textId))
            {
                return fallback;
            }
            string text = textForm != null ? form.GetIText(textId, textForm) : null;
            return text ?? form.GetIText(textId, null) ?? fallback;
        }

        /// <summary>
        /// Fills the {{data name}} and {( )} placeholders of a text (a repeated field is taken in
        /// this position's repeat instance), then its outputs, with reference (this position's
        /// node when null) as context.
        /// </summary>
        protected string FillText(string text, TreeReference reference)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            reference = reference ?? ContextRef;
            if (FormulaUtils.ContainsPlaceholders(text))
            {
                text = form.EvalText(text, reference, index);
            }
            return form.FillTemplateString(text, reference);
        }

        /// <summary>
        /// The node formulas and texts of this position are evaluated against.
        /// </summary>
        protected virtual TreeReference ContextRef
        {
            get { return index != null && index.IsInForm() ? index.GetReference() : form.Instance.GetRoot().GetRef(); }
        }
    }
}
