namespace NRosa.Xpath.Parser
{
    /// <summary>
    /// One lexical token of an XPath expression: its kind, its text (names, literals, variable
    /// names without '$'), its number for numeric literals and where it starts in the source.
    /// </summary>
    public class XPathToken
    {
        public XPathToken(XPathTokenType type, string text, int position)
        {
            Type = type;
            Text = text;
            Position = position;
        }

        public XPathTokenType Type { get; }

        public string Text { get; }

        public int Position { get; }

        public double Number { get; set; }
    }
}
