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

namespace NRosa.Core.Model.Instance
{
    public class FormInstance
    {
        public FormInstance(TreeElement root) { }
        public TreeElement GetRoot() => throw null;
        public void SetRoot(TreeElement root) => throw null;
        public TreeElement ResolveReference(TreeReference r) => throw null;
        public List<TreeReference> ExpandReference(TreeReference r) => throw null;
        public TreeReference GetRefForDataName(string name) => throw null;
        public FormDef GetFormDef() => throw null;
        public IAnswerData GetDataValue(TreeReference r) => throw null;
        public List<TreeElement> GetElementsForDataNameRegex(System.Text.RegularExpressions.Regex r) => throw null;
        public TreeElement GetElementForRef(TreeReference r, object x = null) => throw null;   // 2nd arg only ever null; type unknown
        public TreeElement GetElementForDataName(string dataName) => throw null;
        public IAnswerData GetAnswerForDataName(string dataName, FormIndex relativeTo) => throw null;
    }
}
