/*
 * Evaluates the five arithmetic operators of a parsed formula. Both operands run before the
 * operator is checked, so an unknown code fails only after both sides are evaluated; OpName
 * supplies the symbol used by the inherited ToString and hash code.
 */
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// + - * div mod. Both operands are converted with XPathFuncExpr.ToNumeric (so empty text
    /// counts as 0, as in the functions) and the result is a double; mod keeps the sign of the
    /// dividend, as XPath requires.
    /// </summary>
    public class XPathArithExpr : XPathBinaryOpExpr
    {
        /// <summary>
        /// These codes are stored in Op and written as an int by WriteExternal, so changing a value
        /// changes how stored expressions read back.
        /// </summary>
        public const int ADD = 0;
        public const int SUBTRACT = 1;
        public const int MULTIPLY = 2;
        public const int DIVIDE = 3;
        public const int MODULO = 4;

        /// <summary>
        /// XFormsModule registers only types with a public parameterless constructor; ReadExternal
        /// then fills Op, Left and Right.
        /// </summary>
        public XPathArithExpr()
        {
        }

        public XPathArithExpr(int op, XPathExpression left, XPathExpression right) : base(op, left, right)
        {
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var a = XPathFuncExpr.ToNumeric(Left.Eval(model, evalContext));
            var b = XPathFuncExpr.ToNumeric(Right.Eval(model, evalContext));

            switch (Op)
            {
                case ADD:
                    return a + b;
                case SUBTRACT:
                    return a - b;
                case MULTIPLY:
                    return a * b;
                case DIVIDE:
                    // Double division never throws: 1 div 0 gives Infinity and 0 div 0 gives NaN.
                    return a / b;
                case MODULO:
                    return a % b;
                default:
                    throw new XPathUnhandledException("unknown arithmetic operator " + Op);
            }
        }

        protected override string OpName()
        {
            switch (Op)
            {
                case ADD:
                    return "+";
                case SUBTRACT:
                    return "-";
                case MULTIPLY:
                    return "*";
                case DIVIDE:
                    return "div";
                // Any code other than the four above prints as mod.
                default:
                    return "mod";
            }
        }
    }
}
