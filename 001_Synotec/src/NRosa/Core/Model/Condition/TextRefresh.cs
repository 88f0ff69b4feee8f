using NRosa.Core.Model.Instance;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// Tells the observers of a question's node that its label or hint must be drawn again,
    /// because a field the text shows (an output or a {{data name}}) changed. Nothing is evaluated.
    /// </summary>
    public class TextRefresh : Triggerable
    {
        public TextRefresh(TreeReference contextRef, FormElementStateChange change) : base(null, contextRef)
        {
            Change = change;
            AddTarget(contextRef);
        }

        /// <summary>
        /// QuestionText for a label, HintText for a hint.
        /// </summary>
        public FormElementStateChange Change { get; private set; }

        protected internal override object Eval(FormInstance model, EvaluationContext ec)
        {
            return null;
        }

        protected internal override void Apply(TreeReference refvar, object result, FormInstance model, FormDef f)
        {
            model.ResolveReference(refvar)?.AlertStateObservers(Change);
        }

        public override bool CanCascade()
        {
            return false;
        }

        public override bool Equals(object o)
        {
            return o is TextRefresh t && t.Change == Change && base.Equals(o);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ (int)Change;
        }
    }
}
