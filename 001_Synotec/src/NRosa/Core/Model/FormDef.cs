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

namespace NRosa.Core.Model
{
    public class FormDef : FormElementBase
    {
        public FormInstance Instance { get; set; }
        public EvaluationContext exprEvalContext;
        public bool IsLoadingExistingEntry { get; set; }
        public FormElementBase GetChild(FormIndex index) => throw null;
        public TreeReference GetChildInstanceRef(FormIndex index) => throw null;
        public TreeReference GetChildInstanceRef(List<FormElementBase> elements, List<int> multiplicities) => throw null;
        public string GetTitle() => throw null;
        public Localizer GetLocalizer() => throw null;
        public SubmissionProfile GetSubmissionProfile() => throw null;
        public bool IsRepeatRelevant(TreeReference r) => throw null;
        public bool CanCreateRepeat(TreeReference r, FormIndex index) => throw null;
        public void CreateNewRepeat(FormIndex index) => throw null;
        public void CollapseIndex(FormIndex index, List<int> indexes, List<int> multiplicities, List<FormElementBase> elements) => throw null;
        public FormIndex BuildIndex(List<int> indexes, List<int> multiplicities, List<FormElementBase> elements) => throw null;
        public void SetEvaluationContext(EvaluationContext ec) => throw null;
        public void SetAnswerAndHiddens(IAnswerData data, TreeReference r, TreeReference src, bool b) => throw null;
        public bool PostProcessInstance() => throw null;
        public static QuestionDef FindQuestionByRef(TreeReference r, FormDef f, bool b) => throw null;
        public static GroupDef FindGroupByRef(TreeReference r, FormDef f) => throw null;
        public Dictionary<string, Synotec.Common.IDataSource> DataSources { get; }
        public Triggerable AddTriggerable(Triggerable t) => throw null;
        public void TriggerTriggerables(TreeReference r) => throw null;
        public void InitializeTriggerables(TreeReference r, bool b) => throw null;
        public void InitializeTriggerablesForDataName(string dataName, bool b) => throw null;
        public void SetAnswerAndTriggerAll(IAnswerData data, TreeReference r, TreeElement e, bool b) => throw null;
        public bool InitializeDataSourceFilters(TreeElement owner, List<Synotec.Common.RowFormula> filters, Synotec.Common.FormulaDataSource ds) => throw null;
        public void Initialize(Synotec.Common.IWorker worker, bool newInstance, bool hasFieldParams) => throw null;
        public string GetIText(string textId, string form) => throw null;
        public string FillTemplateString(string template, TreeReference contextRef) => throw null;
        public Dictionary<string, TreeReference> PopulateGallery(FormEntryPrompt galleryPrompt, List<string> fileNames, string captionDataName = null, string captionText = null) => throw null;
    }
}
