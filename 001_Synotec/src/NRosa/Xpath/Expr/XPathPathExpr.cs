using System.IO;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    /// <summary>
    /// A location path. Eval walks the instance from the start node(s) through the steps and
    /// returns an XPathNodeset; without a model the nodeset is empty. The context node is the
    /// node of EvaluationContext.GetContextRef() (the document node when there is none), so
    /// relative paths inside repeats find the current repeat instance.
    /// </summary>
    public class XPathPathExpr : XPathExpression
    {
        public XPathPathInit Init { get; set; }

        /// <summary>
        /// The start expression for XPathPathInit.Expr.
        /// </summary>
        public XPathExpression FilterExpr { get; set; }

        /// <summary>
        /// The data name for XPathPathInit.DataName.
        /// </summary>
        public string DataName { get; set; }

        public XPathStep[] Steps { get; set; } = new XPathStep[0];

        public XPathPathExpr()
        {
        }

        public XPathPathExpr(XPathPathInit init, XPathStep[] steps, XPathExpression filterExpr = null)
        {
            Init = init;
            Steps = steps ?? new XPathStep[0];
            FilterExpr = filterExpr;
        }

        /// <summary>
        /// A path to the field with the given data name, found as VAL() finds it: from the
        /// context node, within the current repeat instance.
        /// </summary>
        internal static XPathPathExpr ForDataName(string dataName)
        {
            return new XPathPathExpr(XPathPathInit.DataName, null) { DataName = dataName };
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var lastName = LastName();
            if (model == null)
            {
                return XPathNodeset.Empty(null, lastName);
            }

            List<TreeElement> nodes;
            switch (Init)
            {
                case XPathPathInit.Root:
                    nodes = new List<TreeElement> { null };
                    break;
                case XPathPathInit.Context:
                    nodes = ContextNodes(model, evalContext);
                    break;
                case XPathPathInit.Current:
                    nodes = NodesOf(model, evalContext.GetOriginalContextRef());
                    break;
                case XPathPathInit.DataName:
                    return XPathNodeset.FromGenericRef(model.GetRefForDataName(DataName), model, evalContext);
                default:
                    var start = FilterExpr.Eval(model, evalContext) as XPathNodeset;
                    if (start == null)
                    {
                        throw new XPathTypeMismatchException("A path can only continue from a node-set: " + FilterExpr);
                    }
                    nodes = start.GetElements();
                    break;
            }

            foreach (var step in Steps)
            {
                nodes = step.Apply(nodes, model, evalContext);
            }

            return XPathNodeset.FromElements(nodes, model, lastName);
        }

        /// <summary>
        /// The absolute reference this path names: the names of its child steps, each with the
        /// position of a numeric predicate ([2] gives multiplicity 1) or unbound (-1). '.' and '..'
        /// are folded in; other predicates are left out. Null for relative paths, for "/" and for
        /// paths a reference cannot express (wildcards, other axes).
        /// </summary>
        public TreeReference GetReference()
        {
            if (Init != XPathPathInit.Root)
            {
                return null;
            }

            var steps = new List<KeyValuePair<string, int>>();
            if (!FoldSteps(steps, true))
            {
                return null;
            }

            return steps.Count == 0 ? null : BuildRef(steps);
        }

        /// <summary>
        /// Applies the steps to a list of (name, multiplicity) pairs; false when a step cannot be
        /// expressed that way. With keepPositions a numeric predicate sets the multiplicity.
        /// </summary>
        private bool FoldSteps(List<KeyValuePair<string, int>> steps, bool keepPositions)
        {
            foreach (var step in Steps)
            {
                if (!FoldStep(step, steps, keepPositions))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool FoldStep(XPathStep step, List<KeyValuePair<string, int>> steps, bool keepPositions)
        {
            switch (step.Axis)
            {
                case XPathAxis.Self when step.Test == XPathNodeTestType.Node:
                    return true;
                case XPathAxis.Parent when step.Test == XPathNodeTestType.Node:
                    if (steps.Count == 0)
                    {
                        return false;
                    }
                    steps.RemoveAt(steps.Count - 1);
                    return true;
                case XPathAxis.Child when step.Test == XPathNodeTestType.Name:
                    var mult = -1;
                    if (keepPositions && step.Predicates.Length == 1 && step.Predicates[0] is XPathNumericLiteral n)
                    {
                        mult = (int)n.D - 1;
                    }
                    steps.Add(new KeyValuePair<string, int>(XPathStep.LocalName(step.Name), mult));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds the references this path reads. Relative paths start from contextRef (the step's
        /// node inside predicates), current() from currentRef, keeping their multiplicities (see
        /// XPathConditional.GetTriggers); levels the path adds are unbound. Predicates add what they read from their step's
        /// nodes. An attribute step reads its element. Paths that start from an expression add
        /// what that expression reads; wildcard and descendant steps end the path's own reference.
        /// </summary>
        internal override void CollectTriggers(TreeReference contextRef, TreeReference currentRef, FormInstance model, List<TreeReference> triggers)
        {
            var steps = new List<KeyValuePair<string, int>>();
            switch (Init)
            {
                case XPathPathInit.Expr:
                    FilterExpr.CollectTriggers(contextRef, currentRef, model, triggers);
                    return;
                case XPathPathInit.DataName:
                    var dataNameRef = model?.GetRefForDataName(DataName);
                    if (dataNameRef != null)
                    {
                        triggers.Add(BuildRef(GenericSteps(dataNameRef)));
                    }
                    return;
                case XPathPathInit.Context:
                    steps.AddRange(RefSteps(contextRef));
                    break;
                case XPathPathInit.Current:
                    steps.AddRange(RefSteps(currentRef));
                    break;
            }

            foreach (var step in Steps)
            {
                if (step.Axis == XPathAxis.Attribute)
                {
                    break;
                }

                if (!FoldStep(step, steps, false))
                {
                    return;
                }

                foreach (var p in step.Predicates)
                {
                    p.CollectTriggers(BuildRef(steps), currentRef, model, triggers);
                }
            }

            if (steps.Count > 0)
            {
                triggers.Add(BuildRef(steps));
            }
        }

        private static List<TreeElement> ContextNodes(FormInstance model, EvaluationContext ec)
        {
            if (ec.ContextNode != null)
            {
                return new List<TreeElement> { ec.ContextNode };
            }

            return NodesOf(model, ec.GetContextRef());
        }

        /// <summary>
        /// The node of a reference as a one-node list: the document node for no reference or the
        /// root reference, nothing when the node is not in the instance.
        /// </summary>
        private static List<TreeElement> NodesOf(FormInstance model, TreeReference r)
        {
            if (r == null || r.Size() == 0)
            {
                return new List<TreeElement> { null };
            }

            var element = model.ResolveReference(r) ?? ResolveByNames(model, RefSteps(r));
            return element != null ? new List<TreeElement> { element } : new List<TreeElement>();
        }

        /// <summary>
        /// Walks the instance by name and multiplicity; an unbound (negative) multiplicity takes
        /// the first instance.
        /// </summary>
        private static TreeElement ResolveByNames(FormInstance model, List<KeyValuePair<string, int>> steps)
        {
            TreeElement node = null;
            foreach (var step in steps)
            {
                node = XPathStep.Children(node, model).FirstOrDefault(c =>
                    XPathStep.LocalName(c.Name) == XPathStep.LocalName(step.Key) && (step.Value < 0 || c.Multiplicity == step.Value));
                if (node == null)
                {
                    return null;
                }
            }

            return node;
        }

        /// <summary>
        /// The (name, multiplicity) steps of an absolute reference, from the root down.
        /// </summary>
        internal static List<KeyValuePair<string, int>> RefSteps(TreeReference r)
        {
            var steps = new List<KeyValuePair<string, int>>();
            while (r != null && r.Size() > 0)
            {
                steps.Insert(0, new KeyValuePair<string, int>(r.GetNameLast(), r.GetMultLast()));
                r = r.GetParentRef();
            }

            return steps;
        }

        /// <summary>
        /// The steps of a reference with every multiplicity unbound.
        /// </summary>
        private static List<KeyValuePair<string, int>> GenericSteps(TreeReference r)
        {
            return RefSteps(r).Select(s => new KeyValuePair<string, int>(s.Key, -1)).ToList();
        }

        /// <summary>
        /// An absolute reference of the given (name, multiplicity) steps.
        /// </summary>
        internal static TreeReference BuildRef(List<KeyValuePair<string, int>> steps)
        {
            var r = TreeReference.RootRef();
            foreach (var step in steps)
            {
                r.Add(step.Key, step.Value);
            }

            return r;
        }

        /// <summary>
        /// The name a nodeset of this path reports when it is empty: the last named step.
        /// </summary>
        private string LastName()
        {
            if (Init == XPathPathInit.DataName)
            {
                return DataName;
            }

            var last = Steps.LastOrDefault(s => s.Test == XPathNodeTestType.Name);
            return last != null ? XPathStep.LocalName(last.Name) : null;
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder("{path-expr:");
            switch (Init)
            {
                case XPathPathInit.Root:
                    sb.Append("abs");
                    break;
                case XPathPathInit.Context:
                    sb.Append("rel");
                    break;
                case XPathPathInit.Current:
                    sb.Append("current");
                    break;
                case XPathPathInit.DataName:
                    sb.Append("name:").Append(DataName);
                    break;
                default:
                    sb.Append(FilterExpr);
                    break;
            }

            sb.Append(",{");
            sb.Append(string.Join(",", Steps.Select(s => s.ToString())));
            return sb.Append("}}").ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override bool Equals(object o)
        {
            return o is XPathPathExpr p && Init == p.Init && DataName == p.DataName && Equals(FilterExpr, p.FilterExpr)
                && Steps.SequenceEqual(p.Steps);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            Init = (XPathPathInit)dataIn.ReadInt32();
            DataName = ExtUtil.NullIfEmpty(ExtUtil.ReadString(dataIn));
            var filter = (List<object>)ExtUtil.Read(dataIn, new ExtWrapListPoly(), pf);
            FilterExpr = filter.Count > 0 ? (XPathExpression)filter[0] : null;

            var count = dataIn.ReadInt32();
            Steps = new XPathStep[count];
            for (var i = 0; i < count; i++)
            {
                var step = new XPathStep((XPathAxis)dataIn.ReadInt32(), (XPathNodeTestType)dataIn.ReadInt32());
                step.Name = ExtUtil.NullIfEmpty(ExtUtil.ReadString(dataIn));
                var predicates = (List<object>)ExtUtil.Read(dataIn, new ExtWrapListPoly(), pf);
                step.Predicates = predicates.Cast<XPathExpression>().ToArray();
                Steps[i] = step;
            }
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            dataOut.Write((int)Init);
            ExtUtil.WriteString(dataOut, ExtUtil.EmptyIfNull(DataName));
            ExtUtil.Write(dataOut, new ExtWrapListPoly(FilterExpr != null ? new List<object> { FilterExpr } : new List<object>()));

            dataOut.Write(Steps.Length);
            foreach (var step in Steps)
            {
                dataOut.Write((int)step.Axis);
                dataOut.Write((int)step.Test);
                ExtUtil.WriteString(dataOut, ExtUtil.EmptyIfNull(step.Name));
                ExtUtil.Write(dataOut, new ExtWrapListPoly(step.Predicates.Cast<object>().ToList()));
            }
        }
    }
}
