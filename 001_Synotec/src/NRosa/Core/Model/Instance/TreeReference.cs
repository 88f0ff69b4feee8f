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
    public class TreeReference
    {
        public static TreeReference RootRef() => throw null;
        public void Add(string name, int mult) => throw null;
        public int Size() => throw null;
        public int GetMultLast() => throw null;
        public string GetNameLast() => throw null;
        public TreeReference GetParentRef() => throw null;
        public TreeReference Contextualize(TreeReference context) => throw null;
        public TreeReference Genericize() => throw null;
        public bool EqualNames(TreeReference other) => throw null;
        public bool IsAmbiguous() => throw null;
        public string ToString(bool b) => throw null;           // FormController error text: GetReference().ToString(false)
        public override string ToString() => throw null;
        public override bool Equals(object o) => throw null;   // ColumnTriggerable compares contextRef.Equals(...)
        public override int GetHashCode() => throw null;
    }
}
