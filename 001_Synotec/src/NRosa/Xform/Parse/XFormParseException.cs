namespace NRosa.Xform.Parse
{
    /// <summary>
    /// A form definition that cannot be read (bad XML, a missing instance, an unreadable bind or
    /// formula, cyclic calculations). The message names the field concerned where there is one.
    /// </summary>
    public class XFormParseException : Exception
    {
        public XFormParseException() { }

        public XFormParseException(string message) : base(message) { }

        public XFormParseException(string message, Exception inner) : base(message, inner) { }
    }
}
