using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Xpath.Expr;

namespace NRosa.Xpath
{
    /// <summary>
    /// A parsed bind or formula expression (relevant, required, readonly, constraint, calculate,
    /// app conditions). Two conditionals are equal when their expressions are.
    /// </summary>
    public class XPathConditional
    {
        public XPathExpression Expr;

        /// <summary>
        /// Parses the expression; throws XPathSyntaxException when it is not well formed.
        /// </summary>
        public XPathConditional(string xpath)
        {
            Expr = XPathParseTool.ParseXPath(xpath);
        }

        /// <summary>
        /// The value of the expression, a node-set unpacked to its (first) node's value.
        /// </summary>
        public object EvalRaw(FormInstance m, EvaluationContext ec)
        {
            return XPathFuncExpr.Unpack(Expr.Eval(m, ec));
        }

        /// <summary>
        /// The value converted with XPathFuncExpr.ToBoolean.
        /// </summary>
        public bool Eval(FormInstance m, EvaluationContext ec)
        {
            return XPathFuncExpr.ToBoolean(EvalRaw(m, ec));
        }

        /// <summary>
        /// The instance nodes the expression reads, as absolute references with every
        /// multiplicity unbound (-1), each once: the triggers that must re-evaluate it. Relative
        /// paths and current() are resolved against contextRef (the bound node); fields named by
        /// data name (VAL, PRIOR, DS filter fields) are looked up in model when one is given.
        /// Paths through wildcards or descendant steps cannot be named and are left out.
        /// </summary>
        public List<TreeReference> GetTriggers(TreeReference contextRef, FormInstance model)
        {
            var collected = new List<TreeReference>();
            Expr.CollectTriggers(contextRef, contextRef, model, collected);

            var triggers = new List<TreeReference>();
            var keys = new HashSet<string>();
            foreach (var r in collected)
            {
                var key = string.Join("/", XPathPathExpr.RefSteps(r).Select(s => s.Key));
                if (keys.Add(key))
                {
                    triggers.Add(r);
                }
            }

            return triggers;
        }

        public override int GetHashCode()
        {
            return Expr.ToString().GetHashCode();
        }

        public override bool Equals(object o)
        {
            return o is XPathConditional c && Expr.Equals(c.Expr);
        }
    }
}
