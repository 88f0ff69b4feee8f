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
    public class FormEntryCaption
    {
        public FormEntryCaption() { }
        public FormEntryCaption(FormDef form, FormIndex index) { }
        public FormIndex FormIndex { get; }
        public FormElementBase FormElement { get; }
        public string AppearanceHint { get; }
        public bool IsPage { get; }
        public bool HasRepeats { get; }
        public int NumRepetitions { get; }
        public int Multiplicity { get; }
        public string LongText { get; }
        public string TextID { get; }
        public string DataName { get; }
        public string BgColor { get; }
        public Synotec.Common.ServiceModel.Screens.ScreenDesignFontStyle LabelStyle { get; }
        public string QuestionText { get; }
        public bool IsGalleryWidget { get; }
        public ValidationMode ValidationMode { get; }
        public void SetForm(FormDef f) => throw null;
        public void SetElement(FormElementBase e) => throw null;
        public string GetQuestionText(string textId, TreeReference r) => throw null;
    }
}
