namespace NRosa.Xpath.Parser
{
    /// <summary>
    /// Thrown by the XPath lexer and parser when an expression is not well formed. It is an
    /// XPathException, so code that guards formula evaluation with catch (XPathException) also
    /// sees bad formulas.
    /// </summary>
    public class XPathSyntaxException : XPathException
    {
        public XPathSyntaxException(string message) : base(message)
        {
        }
    }
}
