// NRosa ENGINE SKELETON (placeholder signatures from gaps/nrosa.md Appendix A): replace with the real implementation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services.Locale;
using NRosa.Core.Util.Externalizable;
using NRosa.Form.Api;
using NRosa.Model.Xform;
using NRosa.Xpath;
using NRosa.Xpath.Expr;
using Synotec.Common;

namespace NRosa.Form.Api
{
    public class FormEntryPrompt : FormEntryCaption
    {
        public FormEntryPrompt() { }
        public FormEntryPrompt(FormDef form, FormIndex index, bool readOnly) { }
        public FormIndex TableIndex { get; set; }
        public int ControlType { get; }
        public string AnswerText { get; }
        public IAnswerData AnswerValue { get; }
        public int DataType { get; }
        public QuestionDef Question { get; }
        public TreeElement mTreeElement;
        public bool IsReadOnly { get; }
        public bool IsReadOnlyIgnoreForce { get; }
        public bool IsRequired { get; }
        public string LongTextRaw { get; }
        public string HelpText { get; }
        public string HelpTextRaw { get; }
        public Synotec.Common.ServiceModel.Screens.ScreenDesignFontStyle HintStyle { get; }
        public string ConstraintText { get; }
        public string InvalidMessage { get; }
        public string PlaceholderText { get; }
        public string MediaFileName { get; }
        public List<SelectChoice> SelectChoices { get; }
        public FormElementBase ParentTableOrGallery { get; }
        public bool HasDataSourceFilters { get; }
        public bool IsCurrentStep { get; }
        public System.Globalization.CultureInfo DisplayCulture { get; set; }
        public List<Synotec.Common.ServiceModel.Screens.ScreenDesignInteraction> Interactions { get; }
        public List<string> BtnColors { get; }
        public List<string> BtnBgColors { get; }
        public List<Synotec.Common.ServiceModel.Screens.ScreenDesignFontStyle> BtnStyles { get; }
        public string GetBtnText(int i) => throw null;
        public string GetDisplayTextForChoice(SelectChoice c, Synotec.Common.RowDisplayPosition at) => throw null;
        public string GetColorHexFromAttribute(string name, string dflt) => throw null;
        public bool LayoutHorizontal(bool isTablet) => throw null;
        public string EvalFormula(string formula) => throw null;
        public string EvalFormula(string formula, TreeReference r) => throw null;
        public bool EvalFormulaBool(string formula) => throw null;
        public string EvalText(string text, TreeReference r = null) => throw null;
        public void Register(NRosa.Formmanager.View.IQuestionWidget w) => throw null;
        public void Unregister() => throw null;
    }
}
