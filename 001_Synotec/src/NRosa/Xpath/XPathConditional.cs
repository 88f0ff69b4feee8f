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
        /// The instance nodes the expression reads, as absolute references, each once: the
        /// triggers that must re-evaluate it. Relative paths and current() are resolved against
        /// contextRef (the bound node); fields named by data name (VAL, PRIOR, DS filter fields)
        /// are looked up in model when one is given. Paths through wildcards or descendant steps
        /// cannot be named and are left out. The leading levels a relative path shares with the
        /// context node (never left through "..") have multiplicity 0, "the context node's own
        /// instance"; every other level is unbound (-1), any instance. A node read both ways is
        /// given with the fewest shared levels.
        /// </summary>
        public List<TreeReference> GetTriggers(TreeReference contextRef, FormInstance model)
        {
            var collected = new List<TreeReference>();
            var context = XPathPathExpr.BuildRef(XPathPathExpr.RefSteps(contextRef).Select(s => new KeyValuePair<string, int>(s.Key, 0)).ToList());
            Expr.CollectTriggers(context, context, model, collected);

            var triggers = new List<TreeReference>();
            var keys = new Dictionary<string, int>();
            foreach (var r in collected)
            {
                var key = string.Join("/", XPathPathExpr.RefSteps(r).Select(s => s.Key));
                if (!keys.TryGetValue(key, out int at))
                {
                    keys[key] = triggers.Count;
                    triggers.Add(r);
                }
                else if (SharedLevels(r) < SharedLevels(triggers[at]))
                {
                    triggers[at] = r;
                }
            }

            return triggers;
        }

        /// <summary>
        /// The number of leading levels of a trigger that are the context node's own instance.
        /// </summary>
        internal static int SharedLevels(TreeReference trigger)
        {
            return XPathPathExpr.RefSteps(trigger).TakeWhile(s => s.Value >= 0).Count();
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
