using NRosa.Core.Model.Instance;
using NRosa.Xpath;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// An expression the form re-evaluates when the nodes it reads change, applying the result to
    /// its target nodes (calculate, relevant, required, readonly, and the app's own kinds).
    /// contextRef and the targets are generic references; evaluation happens once per concrete
    /// context node, and each target is taken in that context.
    /// </summary>
    public abstract class Triggerable
    {
        protected XPathConditional expr;
        protected TreeReference contextRef;
        private readonly List<TreeReference> _targets = new List<TreeReference>();

        public Triggerable() { }

        public Triggerable(XPathConditional expr, TreeReference contextRef)
        {
            this.expr = expr;
            this.contextRef = contextRef;
        }

        /// <summary>
        /// The generic references of the nodes that make it re-evaluate when set; otherwise the
        /// nodes its expression reads are used.
        /// </summary>
        public List<TreeReference> Triggers { get; set; }

        /// <summary>
        /// Triggers, or the nodes the expression reads; null when neither is known (the form then
        /// re-evaluates it after every change).
        /// </summary>
        public List<TreeReference> GetTriggers(FormInstance model)
        {
            return Triggers ?? expr?.GetTriggers(contextRef, model);
        }

        public TreeReference ContextRef
        {
            get { return contextRef; }
        }

        public List<TreeReference> Targets
        {
            get { return _targets; }
        }

        public void AddTarget(TreeReference target)
        {
            if (target != null && !_targets.Any(t => t.Equals(target)))
            {
                _targets.Add(target);
            }
        }

        protected internal abstract object Eval(FormInstance model, EvaluationContext ec);

        protected internal abstract void Apply(TreeReference refvar, object result, FormInstance model, FormDef f);

        /// <summary>
        /// True when a change this triggerable makes may change what other triggerables read.
        /// </summary>
        public abstract bool CanCascade();

        /// <summary>
        /// Evaluates once in the context of ec and applies the result to every existing node of
        /// every target taken in that context.
        /// </summary>
        public virtual void Apply(FormInstance instance, EvaluationContext ec, FormDef f)
        {
            object result = Eval(instance, ec);
            TreeReference context = ec.GetContextRef();
            foreach (TreeReference target in _targets.ToList())
            {
                TreeReference targetRef = RefUtils.Contextualize(target, context);
                foreach (TreeReference affected in instance.ExpandReference(targetRef))
                {
                    Apply(affected, result, instance, f);
                }
            }
        }

        /// <summary>
        /// Two triggerables are equal when they are the same kind with the same expression and
        /// context; the form then keeps one and gives it the targets of both.
        /// </summary>
        public override bool Equals(object o)
        {
            if (ReferenceEquals(this, o))
            {
                return true;
            }
            return o is Triggerable other && other.GetType() == GetType()
                && Equals(expr, other.expr) && Equals(contextRef, other.contextRef);
        }

        public override int GetHashCode()
        {
            return GetType().GetHashCode() ^ (contextRef?.GetHashCode() ?? 0);
        }
    }
}
