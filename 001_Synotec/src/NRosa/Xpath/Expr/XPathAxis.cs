namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// The XPath axes a location step can walk.
    /// </summary>
    public enum XPathAxis
    {
        Child,
        Descendant,
        Parent,
        Ancestor,
        FollowingSibling,
        PrecedingSibling,
        Following,
        Preceding,
        Attribute,
        Namespace,
        Self,
        DescendantOrSelf,
        AncestorOrSelf
    }
}
