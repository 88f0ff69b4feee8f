namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// What a location step's node test accepts: a name, prefix:*, *, node() or text().
    /// </summary>
    public enum XPathNodeTestType
    {
        Name,
        NamespaceWildcard,
        Wildcard,
        Node,
        Text
    }
}
