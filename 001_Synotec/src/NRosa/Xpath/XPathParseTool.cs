using NRosa.Xpath.Expr;
using NRosa.Xpath.Parser;

namespace NRosa.Xpath
{
    /// <summary>
    /// Entry point for parsing formulas and bind expressions.
    /// </summary>
    public class XPathParseTool
    {
        /// <summary>
        /// Parses an XPath expression; throws XPathSyntaxException when it is not well formed.
        /// </summary>
        public static XPathExpression ParseXPath(string xpath)
        {
            return XPathParser.Parse(xpath);
        }
    }
}
