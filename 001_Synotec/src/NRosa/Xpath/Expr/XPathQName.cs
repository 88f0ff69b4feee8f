namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// A name with an optional namespace prefix, as written in the expression (variables). Its
    /// string form is prefix:name, or just the name.
    /// </summary>
    public class XPathQName
    {
        public string Namespace { get; }
        public string Name { get; }

        public XPathQName(string qname)
        {
            var sep = qname?.IndexOf(':') ?? -1;
            if (sep > 0)
            {
                Namespace = qname.Substring(0, sep);
                Name = qname.Substring(sep + 1);
            }
            else
            {
                Name = qname;
            }
        }

        public override string ToString()
        {
            return Namespace == null ? Name : Namespace + ":" + Name;
        }

        public override int GetHashCode()
        {
            return ToString()?.GetHashCode() ?? 0;
        }

        public override bool Equals(object o)
        {
            return o is XPathQName q && Namespace == q.Namespace && Name == q.Name;
        }
    }
}
