/*
 * Evaluates the four relational operators. Both operands go through ComparisonValues, every left
 * value is paired with every right value, CompareValues orders each pair, and the sign of the
 * difference is tested against Op. The first pair that passes ends the search with true; if no
 * pair passes, the result is false.
 */
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// &lt; &lt;= &gt; &gt;=. Values compare as numbers through XPathFuncExpr.ToNumeric (dates
    /// included), with text read as a date against a date. Several-node nodesets compare true
    /// when any node value does.
    /// </summary>
    public class XPathCmpExpr : XPathBinaryOpExpr
    {
        /// <summary>
        /// Operator codes kept in Op; their integers are also what WriteExternal stores, so
        /// changing them changes serialized forms.
        /// </summary>
        public const int LT = 0;
        public const int GT = 1;
        public const int LTE = 2;
        public const int GTE = 3;

        public XPathCmpExpr()
        {
        }

        public XPathCmpExpr(int op, XPathExpression left, XPathExpression right) : base(op, left, right)
        {
        }

        /// <summary>
        /// An empty nodeset still gives one value, the empty string, so the nested loops always run
        /// at least once. For example, nodes 1 and 5 against 3 with GT give 1-3=-2 (false) and then
        /// 5-3=2 (true), so the result is true.
        /// </summary>
        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var left = ComparisonValues(Left.Eval(model, evalContext));
            var right = ComparisonValues(Right.Eval(model, evalContext));

            foreach (var a in left)
            {
                foreach (var b in right)
                {
                    // When either side is NaN, diff is NaN and every test below is false, so such
                    // a pair never makes the result true.
                    var diff = CompareValues(a, b);
                    bool result;
                    switch (Op)
                    {
                        case LT:
                            result = diff < 0;
                            break;
                        case GT:
                            result = diff > 0;
                            break;
                        case LTE:
                            result = diff <= 0;
                            break;
                        // Covers GTE and any other code.
                        default:
                            result = diff >= 0;
                            break;
                    }

                    if (result)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        protected override string OpName()
        {
            switch (Op)
            {
                case LT:
                    return "<";
                case GT:
                    return ">";
                case LTE:
                    return "<=";
                default:
                    return ">=";
            }
        }
    }
}
