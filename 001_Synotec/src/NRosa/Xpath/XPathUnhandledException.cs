namespace NRosa.Xpath
{
    /// <summary>
    /// An expression that parses but cannot be evaluated: unknown function, wrong arguments,
    /// unsupported axis.
    /// </summary>
    public class XPathUnhandledException : XPathException
    {
        public XPathUnhandledException(string message) : base(message)
        {
        }
    }
}
