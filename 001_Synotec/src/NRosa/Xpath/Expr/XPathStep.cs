using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// One location step: axis, node test and predicates. Nodes are instance elements; null
    /// stands for the document node above the instance root. Repeat templates (elements with a
    /// negative multiplicity) are not part of the data and are never selected. Element names
    /// match on their local part, so a prefix in the expression or the instance does not matter.
    /// </summary>
    public class XPathStep
    {
        public XPathAxis Axis { get; set; }
        public XPathNodeTestType Test { get; set; }

        /// <summary>
        /// The name for a name test, the prefix for prefix:*.
        /// </summary>
        public string Name { get; set; }

        public XPathExpression[] Predicates { get; set; } = new XPathExpression[0];

        public XPathStep()
        {
        }

        public XPathStep(XPathAxis axis, XPathNodeTestType test, string name = null)
        {
            Axis = axis;
            Test = test;
            Name = name;
        }

        /// <summary>
        /// Applies the step to every node of the list: the matching nodes along the axis of each,
        /// filtered by the predicates, each node once.
        /// </summary>
        internal List<TreeElement> Apply(List<TreeElement> nodes, FormInstance model, EvaluationContext ec)
        {
            var result = new List<TreeElement>();
            var seen = new HashSet<TreeElement>(ReferenceEqualityComparer.Instance);
            var seenDocument = false;

            foreach (var node in nodes)
            {
                var matches = AxisNodes(node, model).Where(Matches).ToList();
                matches = ApplyPredicates(matches, Predicates, model, ec);

                foreach (var m in matches)
                {
                    if (m == null)
                    {
                        if (!seenDocument)
                        {
                            seenDocument = true;
                            result.Add(null);
                        }
                    }
                    else if (seen.Add(m))
                    {
                        result.Add(m);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps the nodes for which every predicate holds, in turn. A number (or a predicate
        /// that evaluates to one) selects by 1-based position among the nodes still kept; any
        /// other result is converted with XPathFuncExpr.ToBoolean. Predicates are evaluated with
        /// the node as context node.
        /// </summary>
        internal static List<TreeElement> ApplyPredicates(List<TreeElement> nodes, XPathExpression[] predicates, FormInstance model, EvaluationContext ec)
        {
            if (predicates == null)
            {
                return nodes;
            }

            foreach (var predicate in predicates)
            {
                var kept = new List<TreeElement>();
                for (var i = 0; i < nodes.Count; i++)
                {
                    var position = i + 1;
                    object result;
                    if (predicate is XPathNumericLiteral literal)
                    {
                        result = literal.D;
                    }
                    else
                    {
                        var node = nodes[i];
                        var nodeRef = node == null ? TreeReference.RootRef() : node.GetRef();
                        result = predicate.Eval(model, new EvaluationContext(ec, nodeRef, node));
                    }

                    bool keep;
                    if (result is double || result is int || result is long)
                    {
                        keep = Convert.ToDouble(result) == position;
                    }
                    else
                    {
                        keep = XPathFuncExpr.ToBoolean(result);
                    }

                    if (keep)
                    {
                        kept.Add(nodes[i]);
                    }
                }

                nodes = kept;
            }

            return nodes;
        }

        /// <summary>
        /// The nodes along the axis, in axis order (reverse axes nearest first).
        /// </summary>
        private IEnumerable<TreeElement> AxisNodes(TreeElement node, FormInstance model)
        {
            switch (Axis)
            {
                case XPathAxis.Child:
                    if (Test == XPathNodeTestType.Text)
                    {
                        // Text is not a node of its own in the instance: a leaf's text is the
                        // leaf.
                        return node != null && node.IsLeaf() ? new[] { node } : Enumerable.Empty<TreeElement>();
                    }
                    return Children(node, model);
                case XPathAxis.Descendant:
                    return Descendants(node, model);
                case XPathAxis.DescendantOrSelf:
                    return new[] { node }.Concat(Descendants(node, model));
                case XPathAxis.Self:
                    return new[] { node };
                case XPathAxis.Parent:
                    return node == null ? Enumerable.Empty<TreeElement>() : new[] { ParentOf(node, model) };
                case XPathAxis.Ancestor:
                    return Ancestors(node, model);
                case XPathAxis.AncestorOrSelf:
                    return new[] { node }.Concat(Ancestors(node, model));
                case XPathAxis.FollowingSibling:
                    return Siblings(node, model, true);
                case XPathAxis.PrecedingSibling:
                    return Siblings(node, model, false).Reverse();
                case XPathAxis.Attribute:
                    return AttributeNodes(node);
                case XPathAxis.Namespace:
                    return Enumerable.Empty<TreeElement>();
                default:
                    throw new XPathUnhandledException("The " + Axis + " axis is not supported");
            }
        }

        private IEnumerable<TreeElement> AttributeNodes(TreeElement node)
        {
            if (node == null || Test != XPathNodeTestType.Name)
            {
                // Attributes can only be looked up by name.
                return Enumerable.Empty<TreeElement>();
            }

            var attr = node.GetAttribute(null, LocalName(Name));
            return attr != null ? new[] { attr } : Enumerable.Empty<TreeElement>();
        }

        private bool Matches(TreeElement node)
        {
            switch (Test)
            {
                case XPathNodeTestType.Node:
                    return true;
                case XPathNodeTestType.Text:
                    return node != null && node.IsLeaf();
                case XPathNodeTestType.Wildcard:
                    return node != null;
                case XPathNodeTestType.NamespaceWildcard:
                    return node != null && node.Name != null && node.Name.StartsWith(Name + ":", StringComparison.Ordinal);
                default:
                    // Attribute nodes were already looked up by this name.
                    return node != null && (Axis == XPathAxis.Attribute || LocalName(node.Name) == LocalName(Name));
            }
        }

        internal static string LocalName(string name)
        {
            if (name == null)
            {
                return null;
            }

            var sep = name.IndexOf(':');
            return sep >= 0 ? name.Substring(sep + 1) : name;
        }

        /// <summary>
        /// The data children of a node: the instance root for the document node, otherwise the
        /// element's children without repeat templates.
        /// </summary>
        internal static IEnumerable<TreeElement> Children(TreeElement node, FormInstance model)
        {
            if (node == null)
            {
                var root = model.GetRoot();
                if (root != null)
                {
                    yield return root;
                }
                yield break;
            }

            var count = node.GetNumChildren();
            for (var i = 0; i < count; i++)
            {
                var child = node.GetChildAt(i);
                if (child != null && child.Multiplicity >= 0)
                {
                    yield return child;
                }
            }
        }

        private static IEnumerable<TreeElement> Descendants(TreeElement node, FormInstance model)
        {
            foreach (var child in Children(node, model))
            {
                yield return child;
                foreach (var d in Descendants(child, model))
                {
                    yield return d;
                }
            }
        }

        /// <summary>
        /// The parent element, or the document node (null) above the instance root.
        /// </summary>
        private static TreeElement ParentOf(TreeElement node, FormInstance model)
        {
            return ReferenceEquals(node, model.GetRoot()) ? null : node.Parent;
        }

        private static IEnumerable<TreeElement> Ancestors(TreeElement node, FormInstance model)
        {
            while (node != null)
            {
                node = ParentOf(node, model);
                yield return node;
            }
        }

        private static IEnumerable<TreeElement> Siblings(TreeElement node, FormInstance model, bool following)
        {
            if (node == null)
            {
                return Enumerable.Empty<TreeElement>();
            }

            var siblings = Children(ParentOf(node, model), model).ToList();
            var index = siblings.FindIndex(s => ReferenceEquals(s, node));
            if (index < 0)
            {
                return Enumerable.Empty<TreeElement>();
            }

            return following ? siblings.Skip(index + 1) : siblings.Take(index);
        }

        public override string ToString()
        {
            string test;
            switch (Test)
            {
                case XPathNodeTestType.Name:
                    test = Name;
                    break;
                case XPathNodeTestType.NamespaceWildcard:
                    test = Name + ":*";
                    break;
                case XPathNodeTestType.Wildcard:
                    test = "*";
                    break;
                case XPathNodeTestType.Node:
                    test = "node()";
                    break;
                default:
                    test = "text()";
                    break;
            }

            var sb = new System.Text.StringBuilder("{step:" + Axis + "," + test);
            foreach (var p in Predicates)
            {
                sb.Append("[").Append(p).Append("]");
            }

            return sb.Append("}").ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override bool Equals(object o)
        {
            return o is XPathStep s && Axis == s.Axis && Test == s.Test && Name == s.Name
                && Predicates.SequenceEqual(s.Predicates);
        }
    }
}
