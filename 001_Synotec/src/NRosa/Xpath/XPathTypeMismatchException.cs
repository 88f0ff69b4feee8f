namespace NRosa.Xpath
{
    /// <summary>
    /// A value cannot be converted to the type an operator or function needs.
    /// </summary>
    public class XPathTypeMismatchException : XPathException
    {
        public XPathTypeMismatchException(string message) : base(message)
        {
        }
    }
}
