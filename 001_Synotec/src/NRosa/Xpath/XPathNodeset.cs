using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Xform.Util;

namespace NRosa.Xpath
{
    /// <summary>
    /// The result of a path: the references of the selected instance nodes. The value of a node
    /// is its answer unpacked to an XPath value: "" when unanswered, a double for numbers, a bool,
    /// a DateTime for dates and times, text otherwise (choices and lists as their serialized,
    /// pipe-separated text). Unpack gives the value of the first node, "" when there is none.
    /// </summary>
    public class XPathNodeset
    {
        private readonly FormInstance _model;
        private readonly string _dataName;

        // The element of each node when the path walk found it (null entries stand for the
        // document node); null when the nodeset was built from references only.
        private readonly List<TreeElement> _elements;

        internal XPathNodeset(List<TreeReference> nodes, List<TreeElement> elements, FormInstance model, string dataName)
        {
            Nodes = nodes;
            _elements = elements;
            _model = model;
            _dataName = dataName;
        }

        public List<TreeReference> Nodes { get; }

        /// <summary>
        /// A nodeset of the given elements (null for the document node).
        /// </summary>
        internal static XPathNodeset FromElements(List<TreeElement> elements, FormInstance model, string dataName)
        {
            var refs = elements.Select(e => e == null ? TreeReference.RootRef() : e.GetRef()).ToList();
            return new XPathNodeset(refs, elements, model, dataName);
        }

        internal static XPathNodeset Empty(FormInstance model, string dataName)
        {
            return new XPathNodeset(new List<TreeReference>(), new List<TreeElement>(), model, dataName);
        }

        /// <summary>
        /// The nodes a generic reference stands for from the context node: its unbound repeat
        /// positions are taken from the context where the paths share names (so a field of the
        /// current repeat instance is found), the rest expand to every instance.
        /// </summary>
        public static XPathNodeset FromGenericRef(TreeReference r, FormInstance m, EvaluationContext ec)
        {
            if (r == null || m == null)
            {
                return Empty(m, null);
            }

            var dataName = r.Size() > 0 ? r.GetNameLast() : null;
            var contextRef = ec?.GetContextRef();
            var target = (contextRef != null ? r.Contextualize(contextRef) : null) ?? r;
            var nodes = m.ExpandReference(target) ?? new List<TreeReference>();
            return new XPathNodeset(nodes, null, m, dataName);
        }

        /// <summary>
        /// The nodes of both nodesets, those of a first, each node once.
        /// </summary>
        internal static XPathNodeset Union(XPathNodeset a, XPathNodeset b)
        {
            var refs = new List<TreeReference>();
            var elements = new List<TreeElement>();
            foreach (var set in new[] { a, b })
            {
                for (var i = 0; i < set.Nodes.Count; i++)
                {
                    if (refs.Any(r => r.Equals(set.Nodes[i])))
                    {
                        continue;
                    }

                    refs.Add(set.Nodes[i]);
                    elements.Add(set.GetElementAt(i));
                }
            }

            return new XPathNodeset(refs, elements, a._model ?? b._model, a._dataName ?? b._dataName);
        }

        /// <summary>
        /// The data name of the (first) node, or of the path's last step when nothing matched.
        /// </summary>
        public string GetDataName()
        {
            if (Nodes.Count > 0)
            {
                var e = GetElementAt(0);
                if (e != null)
                {
                    return e.Name;
                }

                if (Nodes[0].Size() > 0)
                {
                    return Nodes[0].GetNameLast();
                }
            }

            return _dataName;
        }

        public object GetValAt(int i)
        {
            return GetNodeValue(GetElementAt(i));
        }

        /// <summary>
        /// One value per node, in node order.
        /// </summary>
        public object[] ToArgList()
        {
            var args = new object[Nodes.Count];
            for (var i = 0; i < args.Length; i++)
            {
                args[i] = GetValAt(i);
            }

            return args;
        }

        public object Unpack()
        {
            return Nodes.Count == 0 ? string.Empty : GetValAt(0);
        }

        /// <summary>
        /// The element of node i (null for the document node or a node no longer in the
        /// instance).
        /// </summary>
        internal TreeElement GetElementAt(int i)
        {
            if (_elements != null)
            {
                return _elements[i];
            }

            return _model != null && Nodes[i].Size() > 0 ? _model.ResolveReference(Nodes[i]) : null;
        }

        /// <summary>
        /// The elements of all nodes, for continuing a path from this nodeset.
        /// </summary>
        internal List<TreeElement> GetElements()
        {
            if (_elements != null)
            {
                return new List<TreeElement>(_elements);
            }

            var elements = new List<TreeElement>();
            for (var i = 0; i < Nodes.Count; i++)
            {
                var e = GetElementAt(i);
                if (e != null || Nodes[i].Size() == 0)
                {
                    elements.Add(e);
                }
            }

            return elements;
        }

        /// <summary>
        /// The XPath value of an element's answer (see the class summary).
        /// </summary>
        internal static object GetNodeValue(TreeElement element)
        {
            var data = element?.GetValue();
            if (data == null)
            {
                return string.Empty;
            }

            var value = data.UnPack();
            switch (value)
            {
                case null:
                    return string.Empty;
                case string _:
                case bool _:
                case double _:
                case DateTime _:
                    return value;
                case int _:
                case long _:
                case short _:
                case float _:
                case decimal _:
                    return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return XFormAnswerDataSerializer.SerializeAnswerData(data);
            }
        }
    }
}
