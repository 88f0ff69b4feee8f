using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// and / or. Operands are converted with XPathFuncExpr.ToBoolean and the right operand is
    /// only evaluated when the left one does not decide the result.
    /// </summary>
    public class XPathBoolExpr : XPathBinaryOpExpr
    {
        public const int AND = 0;
        public const int OR = 1;

        public XPathBoolExpr()
        {
        }

        public XPathBoolExpr(int op, XPathExpression left, XPathExpression right) : base(op, left, right)
        {
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var a = XPathFuncExpr.ToBoolean(Left.Eval(model, evalContext));

            if (Op == AND && !a)
            {
                return false;
            }

            if (Op == OR && a)
            {
                return true;
            }

            return XPathFuncExpr.ToBoolean(Right.Eval(model, evalContext));
        }

        protected override string OpName()
        {
            return Op == AND ? "and" : "or";
        }
    }
}
