using NRosa.Core.Model.Instance;
using NRosa.Xpath;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// A boolean bind expression (relevant, required or readonly) applied to its target nodes.
    /// </summary>
    public class Condition : Triggerable
    {
        public Condition(XPathConditional expr, ConditionAction action, TreeReference contextRef) : base(expr, contextRef)
        {
            Action = action;
        }

        public ConditionAction Action { get; private set; }

        protected internal override object Eval(FormInstance model, EvaluationContext ec)
        {
            try
            {
                return expr.Eval(model, ec);
            }
            catch (XPathException e)
            {
                throw new XPathException("Condition (" + Action.ToString().ToLowerInvariant() + ") failed on '" + contextRef?.ToString() + "'.\n" + e.Message);
            }
        }

        /// <summary>
        /// The condition evaluated for one node (used for repeats that have no node yet).
        /// </summary>
        public bool EvalBool(FormInstance model, EvaluationContext ec)
        {
            return (bool)Eval(model, ec);
        }

        protected internal override void Apply(TreeReference refvar, object result, FormInstance model, FormDef f)
        {
            TreeElement element = model.ResolveReference(refvar);
            if (element == null)
            {
                return;
            }
            // the node's setters tell its observers (Relevant, Required, Enabled) of real changes
            bool value = result is bool b && b;
            switch (Action)
            {
                case ConditionAction.Relevant:
                    element.SetRelevant(value);
                    break;
                case ConditionAction.Required:
                    element.SetRequired(value);
                    break;
                case ConditionAction.ReadOnly:
                    element.SetEnabled(!value);
                    break;
            }
        }

        /// <summary>
        /// Relevance decides whether values count, so it may change what others read.
        /// </summary>
        public override bool CanCascade()
        {
            return Action == ConditionAction.Relevant;
        }

        public override bool Equals(object o)
        {
            return o is Condition c && c.Action == Action && base.Equals(o);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (int)Action;
        }
    }
}
