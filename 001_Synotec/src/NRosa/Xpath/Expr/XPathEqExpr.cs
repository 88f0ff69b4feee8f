using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// = and !=. A nodeset of several nodes compares true when any of its node values does
    /// (XPath rule); an empty or single-node nodeset stands for its unpacked value.
    /// </summary>
    public class XPathEqExpr : XPathBinaryOpExpr
    {
        public const int EQ = 0;
        public const int NEQ = 1;

        public XPathEqExpr()
        {
        }

        public XPathEqExpr(int op, XPathExpression left, XPathExpression right) : base(op, left, right)
        {
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var left = ComparisonValues(Left.Eval(model, evalContext));
            var right = ComparisonValues(Right.Eval(model, evalContext));

            foreach (var a in left)
            {
                foreach (var b in right)
                {
                    if (ValuesEqual(a, b) == (Op == EQ))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        protected override string OpName()
        {
            return Op == EQ ? "=" : "!=";
        }
    }
}
