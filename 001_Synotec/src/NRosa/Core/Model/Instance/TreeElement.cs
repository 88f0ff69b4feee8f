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
    public class TreeElement
    {
        public TreeElement(string name) { }
        public string Name { get; set; }
        public int Multiplicity { get; set; }
        public bool Repeatable { get; set; }
        public int DataType { get; set; }
        public IAnswerData GetValue() => throw null;
        public TreeReference GetRef() => throw null;
        public bool IsRelevant() => throw null;
        public bool IsEnabled() => throw null;
        public bool IsNumeric() => throw null;
        public bool IsLeaf() => throw null;
        public int GetChildMultiplicity(string name) => throw null;
        public int GetNumChildren() => throw null;
        public TreeElement GetChildAt(int i) => throw null;
        public List<TreeElement> GetChildrenWithName(string name) => throw null;
        public TreeElement GetAttribute(string ns, string name) => throw null;
        public TreeElement DeepCopy(bool b) => throw null;
        public void Populate(TreeElement incoming, FormDef f, bool b) => throw null;
        public TreeElement Parent { get; set; }
        public bool AlwaysInvisible { get; set; }
        public string DisplayValue { get; }
        public TreeElement GetChild(string name, int mult) => throw null;
        public void SetValue(IAnswerData d, bool b = false) => throw null;   // called with 1 and 2 args; 2nd arg meaning unknown
        public string DynamicSource { get; set; }
        public void SetAttribute(string ns, string name, string value) => throw null;
        public void RegisterStateObserver(IFormElementStateListener l) => throw null;
        public void AlertStateObservers(FormElementStateChange c) => throw null;
        public string GetAttributeValue(string ns, string name) => throw null;
    }
}
