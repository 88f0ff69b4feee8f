/*
 * Evaluates a filter expression. The primary X is evaluated first, XPathStep.ApplyPredicates
 * narrows its elements, and the remaining elements are wrapped back into a nodeset under the
 * primary's data name. Trigger collection, equality and serialization all treat X followed by the
 * predicates as one ordered list.
 */
using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// A primary expression with predicates, e.g. (/data/a | /data/b)[2] or $nodes[. > 3]. The
    /// primary must give a node-set; the predicates filter its nodes in order.
    /// </summary>
    public class XPathFilterExpr : XPathExpression
    {
        public XPathExpression X { get; set; }
        /// <summary>
        /// Starts empty, so a filter built without predicates passes X's value through.
        /// </summary>
        public XPathExpression[] Predicates { get; set; } = new XPathExpression[0];

        public XPathFilterExpr()
        {
        }

        public XPathFilterExpr(XPathExpression x, XPathExpression[] predicates)
        {
            X = x;
            Predicates = predicates;
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var result = X.Eval(model, evalContext);
            // With no predicates the primary's value is returned unchanged, even when it is not a
            // nodeset.
            if (Predicates.Length == 0)
            {
                return result;
            }

            // From here on a non-nodeset primary, such as a number or a string, is an error
            // instead of an empty result.
            var nodeset = result as XPathNodeset;
            if (nodeset == null)
            {
                throw new XPathTypeMismatchException("Predicates can only filter a node-set: " + X);
            }

            var nodes = XPathStep.ApplyPredicates(nodeset.GetElements(), Predicates, model, evalContext);
            // Reusing the primary's data name lets an empty filtered result still report a name.
            return XPathNodeset.FromElements(nodes, model, nodeset.GetDataName());
        }

        /// <summary>
        /// Predicates get the same contextRef as X, not the references of the nodes they filter.
        /// </summary>
        internal override void CollectTriggers(TreeReference contextRef, TreeReference currentRef, FormInstance model, List<TreeReference> triggers)
        {
            X.CollectTriggers(contextRef, currentRef, model, triggers);
            foreach (var p in Predicates)
            {
                p.CollectTriggers(contextRef, currentRef, model, triggers);
            }
        }

        public override string ToString()
        {
            return "{filt-expr:" + X + ",{" + string.Join(",", Predicates.Select(p => p.ToString())) + "}}";
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override bool Equals(object o)
        {
            // SequenceEqual makes the order of the predicates count, so [1][. > 3] and [. > 3][1]
            // differ.
            return o is XPathFilterExpr f && Equals(X, f.X) && Predicates.SequenceEqual(f.Predicates);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            // X is the first item of the list and the remaining items are the predicates; this
            // order must match WriteExternal.
            var v = (List<object>)ExtUtil.Read(dataIn, new ExtWrapListPoly(), pf);
            X = (XPathExpression)v[0];
            Predicates = v.Skip(1).Cast<XPathExpression>().ToArray();
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            var v = new List<object> { X };
            v.AddRange(Predicates);
            ExtUtil.Write(dataOut, new ExtWrapListPoly(v));
        }
    }
}
