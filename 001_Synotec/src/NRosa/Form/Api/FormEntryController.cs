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
    public class FormEntryController
    {
        public const int CONTROL_INPUT = 1;
        public const int EVENT_BEGINNING_OF_FORM = 0, EVENT_END_OF_FORM = 1, EVENT_PROMPT_NEW_REPEAT = 2, EVENT_QUESTION = 4, EVENT_GROUP = 8, EVENT_REPEAT = 16, EVENT_REPEAT_JUNCTURE = 32;
        public FormEntryController(FormEntryModel model) { }
        public FormEntryModel Model { get; }
        public AnswerValidationResult AnswerQuestion(IAnswerData data, bool forceSet) => throw null;
        public AnswerValidationResult AnswerQuestion(FormIndex index, IAnswerData data, bool forceSet) => throw null;
        public AnswerValidationResult ValidateAnswer(FormIndex index, IAnswerData data) => throw null;
        public bool SaveAnswer(FormIndex index, IAnswerData data, bool forceSet) => throw null;
        public bool SaveAnswer(IAnswerData data, bool forceSet) => throw null;
        public int StepToNextEvent() => throw null;
        public int StepToPreviousEvent() => throw null;
        public int JumpToIndex(FormIndex index) => throw null;
        public void NewRepeat(FormIndex index) => throw null;
        public void NewRepeat() => throw null;
        public FormIndex DeleteRepeat() => throw null;
    }
}
