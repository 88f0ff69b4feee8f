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
    public class FormIndex : IComparable<FormIndex>
    {
        public static FormIndex CreateBeginningOfFormIndex() => throw null;
        public static FormIndex CreateEndOfFormIndex() => throw null;
        public static bool IsSubXElement(FormIndex parent, FormIndex child) => throw null;
        public bool IsBeginningOfFormIndex() => throw null;
        public bool IsEndOfFormIndex() => throw null;
        public bool IsInForm() => throw null;
        public bool IsTerminal() => throw null;
        public FormIndex GetNextLevel() => throw null;
        public FormIndex Diff(FormIndex other) => throw null;
        public int GetDepth() => throw null;
        public int GetInstanceIndex() => throw null;
        public int GetXElementMultiplicity() => throw null;
        public TreeReference GetReference() => throw null;
        public TreeReference GetLocalReference() => throw null;
        public int CompareTo(FormIndex o) => throw null;
        public override bool Equals(object o) => throw null;   // value equality (FormEntryModel.SetQuestionIndex, FormPR)
        public override int GetHashCode() => throw null;
    }
}
