using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// A node of a parsed XPath expression. Eval returns a string, a double, a bool, a DateTime,
    /// a list (from the list functions) or an XPathNodeset (from paths).
    /// </summary>
    public abstract class XPathExpression
    {
        public abstract object Eval(FormInstance model, EvaluationContext evalContext);

        /// <summary>
        /// Only function calls pivot their arguments; any other expression just evaluates.
        /// </summary>
        public virtual object Pivot(FormInstance model, EvaluationContext evalContext, List<object> pivots, object sentinal)
        {
            return Eval(model, evalContext);
        }

        public abstract void ReadExternal(BinaryReader dataIn, PrototypeFactory pf);

        public abstract void WriteExternal(BinaryWriter dataOut);

        /// <summary>
        /// Adds the generic references of the instance nodes this expression reads: relative
        /// paths from contextRef, current() from currentRef (see XPathConditional.GetTriggers).
        /// Expressions without paths add nothing.
        /// </summary>
        internal virtual void CollectTriggers(TreeReference contextRef, TreeReference currentRef, FormInstance model, List<TreeReference> triggers)
        {
        }
    }
}
