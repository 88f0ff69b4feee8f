/*
 * Negates one operand numerically. Only A is read, so the triggers, equality and serialized form
 * all come from that single operand.
 */
using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// Unary minus: the negated XPathFuncExpr.ToNumeric value of the operand.
    /// </summary>
    public class XPathNumNegExpr : XPathOpExpr
    {
        public XPathExpression A { get; set; }

        public XPathNumNegExpr()
        {
        }

        public XPathNumNegExpr(XPathExpression a)
        {
            A = a;
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            // The operand goes through ToNumeric before it is negated, so a value of 2.5 gives
            // -2.5, and the result is always a double.
            return -XPathFuncExpr.ToNumeric(A.Eval(model, evalContext));
        }

        public override string ToString()
        {
            return "{unop-expr:num-neg," + A + "}";
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override bool Equals(object o)
        {
            // Two negations are equal when their operands are equal, whatever object holds them.
            return o is XPathNumNegExpr n && Equals(A, n.A);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            // A is stored as a one-item polymorphic list and read back from its first item,
            // matching WriteExternal.
            var v = (List<object>)ExtUtil.Read(dataIn, new ExtWrapListPoly(), pf);
            A = (XPathExpression)v[0];
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            ExtUtil.Write(dataOut, new ExtWrapListPoly(new List<object> { A }));
        }

        internal override void CollectTriggers(TreeReference contextRef, TreeReference currentRef, FormInstance model, List<TreeReference> triggers)
        {
            A.CollectTriggers(contextRef, currentRef, model, triggers);
        }
    }
}
