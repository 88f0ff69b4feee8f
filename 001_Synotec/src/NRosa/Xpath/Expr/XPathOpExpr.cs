/*
 * Defines XPath expression nodes: an abstract base for operator expressions and two leaf nodes, a
 * string literal and a variable reference. Each leaf evaluates without reading the form instance,
 * compares by its single payload value, and serializes that value through ExtUtil, with
 * ReadExternal reading back exactly what WriteExternal writes.
 */
using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// Declares nothing beyond a protected constructor, so only subclasses can be created.
    /// </summary>
    public abstract class XPathOpExpr : XPathExpression
    {
        protected XPathOpExpr()
        {
        }
    }

    public class XPathStringLiteral : XPathExpression
    {
        public string Value { get; set; }

        public XPathStringLiteral()
        {
        }

        public XPathStringLiteral(string s)
        {
            this.Value = s;
        }

        /// <summary>
        /// Both the model and the context are ignored, so the literal gives the same stored string
        /// on every call.
        /// </summary>
        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            return Value;
        }

        public override string ToString()
        {
            // For Value "abc" this prints {str:'abc'}; quotes inside the value are not escaped.
            return "{str:'" + Value + "'}";
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object o)
        {
            var l = o as XPathStringLiteral;
            return l != null && Value.Equals(l.Value);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            // Reads a single string, matching the one written by WriteExternal.
            Value = ExtUtil.ReadString(dataIn);
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            ExtUtil.WriteString(dataOut, Value);
        }
    }

    public class XPathVariableReference : XPathExpression
    {
        public XPathQName id;

        public XPathVariableReference()
        {
        }

        public XPathVariableReference(XPathQName id)
        {
            this.id = id;
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            // The qualified name is turned into its string form and looked up in the evaluation
            // context, so the result depends only on evalContext, not the model.
            return evalContext.GetVariable(id.ToString());
        }

        public override string ToString()
        {
            // A null id prints as {var:} because concatenating null adds nothing.
            return "{var:" + (id != null ? id.ToString() : null) + "}";
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object o)
        {
            var v = o as XPathVariableReference;
            return v != null && id.Equals((object)v.id);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            // Reads back the XPathQName written by WriteExternal, cast from ExtUtil's object
            // result.
            id = (XPathQName)ExtUtil.Read(dataIn, typeof(XPathQName));
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            ExtUtil.Write(dataOut, id);
        }
    }
}
