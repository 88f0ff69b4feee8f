using NRosa.Core.Model.Instance;
using NRosa.Xpath;
using NRosa.Xpath.Expr;

namespace NRosa.Model.Xform
{
    /// <summary>
    /// A bind or submission reference given as an XPath path. TreeRef is the absolute reference
    /// it names (see XPathPathExpr.GetReference): null for "/" (the whole instance) and for
    /// relative paths.
    /// </summary>
    public class XPathReference
    {
        /// <summary>
        /// Throws XPathSyntaxException for a malformed path and XPathTypeMismatchException when
        /// the expression is not a path.
        /// </summary>
        public XPathReference(string xpath)
        {
            var path = XPathParseTool.ParseXPath(xpath) as XPathPathExpr;
            if (path == null)
            {
                throw new XPathTypeMismatchException("Expected a path, found '" + xpath + "'");
            }

            TreeRef = path.GetReference();
        }

        public TreeReference TreeRef { get; set; }
    }
}
