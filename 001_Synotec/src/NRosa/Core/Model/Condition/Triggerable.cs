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

namespace NRosa.Core.Model.Condition
{
    public abstract class Triggerable
    {
        protected XPathConditional expr;
        protected TreeReference contextRef;
        public Triggerable() { }
        public Triggerable(XPathConditional expr, TreeReference contextRef) { }
        public void AddTarget(TreeReference target) => throw null;
        protected internal abstract object Eval(FormInstance model, EvaluationContext ec);
        protected internal abstract void Apply(TreeReference refvar, object result, FormInstance model, FormDef f);
        public abstract bool CanCascade();
        public virtual void Apply(FormInstance instance, EvaluationContext ec, FormDef f) => throw null;
    }
}
