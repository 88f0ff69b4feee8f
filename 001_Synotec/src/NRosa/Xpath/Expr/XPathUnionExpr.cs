/*
 * Evaluates both operands in the same context and merges them with XPathNodeset.Union when each
 * yields a node-set; any other result raises a type mismatch.
 */
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// a | b: the nodes of both nodesets, left ones first, each node once.
    /// </summary>
    public class XPathUnionExpr : XPathBinaryOpExpr
    {
        public XPathUnionExpr()
        {
        }

        public XPathUnionExpr(XPathExpression left, XPathExpression right) : base(0, left, right)
        {
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            // Both sides are evaluated before either is checked, and 'as' turns any non-node-set
            // result, null included, into null.
            var a = Left.Eval(model, evalContext) as XPathNodeset;
            var b = Right.Eval(model, evalContext) as XPathNodeset;
            if (a == null || b == null)
            {
                throw new XPathTypeMismatchException("The operands of '|' must be node-sets");
            }

            return XPathNodeset.Union(a, b);
        }

        protected override string OpName()
        {
            return "|";
        }
    }
}
