using NRosa.Core.Model.Instance;
using NRosa.Xpath;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// The constraint of a bind: an expression that must hold for the node's value ("." is the
    /// node), with the message shown when it does not (jr:constraintMsg: plain text, or
    /// jr:itext('id') for a translated text).
    /// </summary>
    public class Constraint
    {
        public Constraint(XPathConditional expr, string xpathText, string constraintMsg, string constraintMsgTextID)
        {
            Expr = expr;
            XPathText = xpathText;
            ConstraintMsg = constraintMsg;
            ConstraintMsgTextID = constraintMsgTextID;
        }

        public XPathConditional Expr { get; private set; }

        /// <summary>
        /// The expression as written in the form.
        /// </summary>
        public string XPathText { get; private set; }

        /// <summary>
        /// Plain message text; null when the message is translated or absent.
        /// </summary>
        public string ConstraintMsg { get; private set; }

        /// <summary>
        /// Itext id of the message; null when the message is plain or absent.
        /// </summary>
        public string ConstraintMsgTextID { get; private set; }

        /// <summary>
        /// True when the expression holds with the node at contextRef as context.
        /// </summary>
        public bool Eval(FormInstance model, EvaluationContext ec)
        {
            try
            {
                return Expr.Eval(model, ec);
            }
            catch (XPathException e)
            {
                throw new XPathException("Constraint failed on '" + ec?.GetContextRef()?.ToString() + "'.\n" + e.Message);
            }
        }

        /// <summary>
        /// The message in the form's current language (the plain text when not translated); null
        /// when the bind gave none.
        /// </summary>
        public string GetConstraintMessage(FormDef f)
        {
            if (ConstraintMsgTextID != null)
            {
                return f?.GetIText(ConstraintMsgTextID, null) ?? ConstraintMsgTextID;
            }
            return ConstraintMsg;
        }
    }
}
