using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NRosa.Core.Model.Data;

namespace NRosa.Core.Model.Instance
{
    /// <summary>
    /// The data model of a form: the instance tree under its root element, resolution of
    /// references against it and lookups by data name (the element name, unique in a form; in
    /// repeats the same name recurs once per instance).
    /// </summary>
    public class FormInstance
    {
        private TreeElement _root;
        private FormDef _formDef;
        private readonly Dictionary<string, TreeReference> _dataNameRefs = new Dictionary<string, TreeReference>();

        public FormInstance(TreeElement root)
        {
            SetRoot(root);
        }

        public TreeElement GetRoot()
        {
            return _root;
        }

        public void SetRoot(TreeElement root)
        {
            _root = root;
            if (root != null)
            {
                root.Parent = null;
            }
            lock (_dataNameRefs)
            {
                _dataNameRefs.Clear();
            }
        }

        /// <summary>
        /// The form this instance belongs to; null for a bare instance.
        /// </summary>
        public FormDef GetFormDef()
        {
            return _formDef;
        }

        public void SetFormDef(FormDef formDef)
        {
            _formDef = formDef;
        }

        /// <summary>
        /// The one node an absolute reference points to. An unbound level matches only when a
        /// single instance of that name exists; a last step "@name" gives the attribute node.
        /// Null when nothing (or more than one node) matches.
        /// </summary>
        public TreeElement ResolveReference(TreeReference r)
        {
            if (r == null || !r.IsAbsolute() || r.Size() == 0 || _root == null)
            {
                return null;
            }
            int rootMult = r.GetMultiplicity(0);
            if (!NameMatches(_root, r.GetName(0)) || (rootMult != TreeReference.INDEX_UNBOUND && rootMult != _root.Multiplicity))
            {
                return null;
            }
            TreeElement node = _root;
            for (int i = 1; i < r.Size() && node != null; i++)
            {
                string name = r.GetName(i);
                if (name.StartsWith("@"))
                {
                    return i == r.Size() - 1 ? node.GetAttribute(null, name.Substring(1)) : null;
                }
                node = node.GetChild(name, r.GetMultiplicity(i));
            }
            return node;
        }

        /// <summary>
        /// Every concrete reference an absolute reference matches: unbound levels expand to all
        /// instances in document order (not templates), "*" to any name.
        /// </summary>
        public List<TreeReference> ExpandReference(TreeReference r)
        {
            if (r == null || !r.IsAbsolute())
            {
                throw new ArgumentException("Only an absolute reference can be expanded: " + r);
            }
            var result = new List<TreeReference>();
            if (r.Size() == 0 || _root == null)
            {
                return result;
            }
            int rootMult = r.GetMultiplicity(0);
            if (NameMatches(_root, r.GetName(0)) && (rootMult == TreeReference.INDEX_UNBOUND || rootMult == _root.Multiplicity))
            {
                TreeReference start = TreeReference.RootRef();
                start.Add(_root.Name, _root.Multiplicity);
                Expand(_root, r, 1, start, result);
            }
            return result;
        }

        private static void Expand(TreeElement node, TreeReference r, int depth, TreeReference soFar, List<TreeReference> result)
        {
            if (depth == r.Size())
            {
                result.Add(soFar);
                return;
            }
            string name = r.GetName(depth);
            int mult = r.GetMultiplicity(depth);
            if (name.StartsWith("@"))
            {
                if (depth == r.Size() - 1 && node.GetAttribute(null, name.Substring(1)) != null)
                {
                    TreeReference attrRef = soFar.Clone();
                    attrRef.Add(name, 0);
                    result.Add(attrRef);
                }
                return;
            }
            List<TreeElement> children;
            if (mult == TreeReference.INDEX_UNBOUND)
            {
                children = node.GetChildrenWithName(name);
            }
            else
            {
                children = new List<TreeElement>();
                TreeElement child = node.GetChild(name, mult);
                if (child != null)
                {
                    children.Add(child);
                }
            }
            foreach (TreeElement child in children)
            {
                TreeReference childRef = soFar.Clone();
                childRef.Add(child.Name, child.Multiplicity);
                Expand(child, r, depth + 1, childRef, result);
            }
        }

        private static bool NameMatches(TreeElement node, string name)
        {
            return name == TreeReference.NAME_WILDCARD || node.Name == name;
        }

        public IAnswerData GetDataValue(TreeReference r)
        {
            return ResolveReference(r)?.GetValue();
        }

        /// <summary>
        /// The reference of the node with that data name: concrete outside repeats, unbound at
        /// every repeat level (so IsAmbiguous() tells a repeated field). Exact names first, then
        /// ignoring case; null when the form has no such node.
        /// </summary>
        public TreeReference GetRefForDataName(string name)
        {
            if (string.IsNullOrEmpty(name) || _root == null)
            {
                return null;
            }
            lock (_dataNameRefs)
            {
                if (_dataNameRefs.TryGetValue(name, out TreeReference cached))
                {
                    return cached.Clone();
                }
            }
            TreeElement found = FindByName(_root, name, StringComparison.Ordinal) ?? FindByName(_root, name, StringComparison.OrdinalIgnoreCase);
            if (found == null)
            {
                return null;
            }
            TreeReference r = TreeReference.RootRef();
            var levels = new List<TreeElement>();
            for (TreeElement e = found; e != null; e = e.Parent)
            {
                levels.Insert(0, e);
            }
            foreach (TreeElement e in levels)
            {
                bool repeated = e.Repeatable || e.IsTemplate || e.Parent?.GetChild(e.Name, TreeReference.INDEX_TEMPLATE) != null;
                r.Add(e.Name, repeated ? TreeReference.INDEX_UNBOUND : e.Multiplicity);
            }
            lock (_dataNameRefs)
            {
                _dataNameRefs[name] = r;
            }
            return r.Clone();
        }

        /// <summary>
        /// Depth-first, instances before templates, so a field of a repeat without instances is
        /// still found (in the template).
        /// </summary>
        private static TreeElement FindByName(TreeElement node, string name, StringComparison comparison)
        {
            if (string.Equals(node.Name, name, comparison))
            {
                return node;
            }
            TreeElement inTemplate = null;
            for (int i = 0; i < node.GetNumChildren(); i++)
            {
                TreeElement child = node.GetChildAt(i);
                TreeElement found = FindByName(child, name, comparison);
                if (found != null)
                {
                    if (!child.IsTemplate)
                    {
                        return found;
                    }
                    inTemplate = inTemplate ?? found;
                }
            }
            return inTemplate;
        }

        /// <summary>
        /// The node of that data name; for a repeated field, its first instance (null when there
        /// is none).
        /// </summary>
        public TreeElement GetElementForDataName(string dataName)
        {
            return GetElementForRef(GetRefForDataName(dataName));
        }

        /// <summary>
        /// The node a reference points to, made absolute against contextRef when one is given.
        /// A reference that matches several nodes gives the first of them.
        /// </summary>
        public TreeElement GetElementForRef(TreeReference r, TreeReference contextRef = null)
        {
            if (r == null)
            {
                return null;
            }
            if (contextRef != null || !r.IsAbsolute())
            {
                r = r.Contextualize(contextRef);
                if (r == null)
                {
                    return null;
                }
            }
            TreeElement element = ResolveReference(r);
            if (element == null && r.IsAmbiguous())
            {
                List<TreeReference> matches = ExpandReference(r);
                if (matches.Count > 0)
                {
                    element = ResolveReference(matches[0]);
                }
            }
            return element;
        }

        /// <summary>
        /// Every node (templates excluded) whose data name matches the expression, in document
        /// order.
        /// </summary>
        public List<TreeElement> GetElementsForDataNameRegex(Regex regex)
        {
            var result = new List<TreeElement>();
            if (_root != null)
            {
                CollectMatches(_root, regex, result);
            }
            return result;
        }

        private static void CollectMatches(TreeElement node, Regex regex, List<TreeElement> result)
        {
            if (regex.IsMatch(node.Name))
            {
                result.Add(node);
            }
            for (int i = 0; i < node.GetNumChildren(); i++)
            {
                TreeElement child = node.GetChildAt(i);
                if (!child.IsTemplate)
                {
                    CollectMatches(child, regex, result);
                }
            }
        }

        /// <summary>
        /// The answer of the node with that data name. A repeated field is taken in the repeat
        /// instances of relativeTo (the current position); without one, or outside those repeats,
        /// there is no single answer and null is returned.
        /// </summary>
        public IAnswerData GetAnswerForDataName(string dataName, FormIndex relativeTo)
        {
            TreeReference r = GetRefForDataName(dataName);
            if (r == null)
            {
                return null;
            }
            if (r.IsAmbiguous() && relativeTo != null)
            {
                TreeReference context = relativeTo.GetReference();
                if (context != null && context.IsAbsolute())
                {
                    r = r.Contextualize(context);
                }
            }
            return ResolveReference(r)?.GetValue();
        }
    }
}
