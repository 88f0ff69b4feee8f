using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services.Locale;
using NRosa.Xpath;
using NRosa.Xpath.Expr;

namespace NRosa.Core.Model
{
    /// <summary>
    /// The itemset of a select: options built from the nodes of an XPath nodeset, the label and
    /// value read relative to each node. copyMode is set when the value is a copy of a subtree
    /// (itemset with &lt;copy&gt;), which makes the question complex.
    /// </summary>
    public class ItemsetBinding
    {
        public bool copyMode;

        /// <summary>
        /// The nodeset expression, the label and value expressions relative to each node.
        /// </summary>
        public string NodesetExpr { get; set; }
        public string LabelExpr { get; set; }
        public string ValueExpr { get; set; }

        /// <summary>
        /// True when the label expression is a jr:itext(...) call to be looked up in the form's texts.
        /// </summary>
        public bool LabelIsItext { get; set; }

        /// <summary>
        /// The node of the question that receives the selection.
        /// </summary>
        public TreeReference DestRef { get; private set; }

        public void SetDestRef(QuestionDef q)
        {
            DestRef = q?.Bind?.TreeRef;
        }

        /// <summary>
        /// Labels are evaluated each time the choices are built, so a language change needs no work.
        /// </summary>
        public void LocaleChanged(string locale, Localizer localizer)
        {
        }

        /// <summary>
        /// The options for the question node at contextRef: one per node of the nodeset, numbered
        /// in document order.
        /// </summary>
        public List<SelectChoice> GetChoices(FormDef f, TreeReference contextRef)
        {
            var choices = new List<SelectChoice>();
            if (string.IsNullOrWhiteSpace(NodesetExpr))
            {
                return choices;
            }
            var ec = new EvaluationContext(f.exprEvalContext, contextRef ?? DestRef);
            XPathNodeset nodes = XPathParseTool.ParseXPath(NodesetExpr).Eval(f.Instance, ec) as XPathNodeset;
            if (nodes == null)
            {
                return choices;
            }
            XPathExpression label = string.IsNullOrWhiteSpace(LabelExpr) ? null : XPathParseTool.ParseXPath(LabelExpr);
            XPathExpression value = string.IsNullOrWhiteSpace(ValueExpr) ? null : XPathParseTool.ParseXPath(ValueExpr);
            foreach (TreeReference node in nodes.Nodes)
            {
                var nodeContext = new EvaluationContext(f.exprEvalContext, node);
                string labelText = label == null ? string.Empty : XPathFuncExpr.ToString(label.Eval(f.Instance, nodeContext), true);
                string valueText = value == null ? labelText : XPathFuncExpr.ToString(value.Eval(f.Instance, nodeContext), true);
                SelectChoice choice = LabelIsItext
                    ? new SelectChoice(labelText, f.GetIText(labelText, null) ?? labelText, valueText)
                    : new SelectChoice(null, labelText, valueText);
                choice.Index = choices.Count;
                choices.Add(choice);
            }
            return choices;
        }
    }
}
