namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// Where a path starts: the document (/...), the context node (relative paths), the node of
    /// current(), the nodes of a filter expression (e.g. $var/..., (a|b)/...), or the node found by
    /// a data name (used for the field names of DS function filters).
    /// </summary>
    public enum XPathPathInit
    {
        Root,
        Context,
        Current,
        Expr,
        DataName
    }
}
