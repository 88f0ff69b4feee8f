using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace NRosa.Core.Model
{
    /// <summary>
    /// What one bind of the model says about its nodes, kept by the form so the fixed parts can
    /// be given again to nodes made later (new repeat instances, restored instances): the data
    /// type, the constant required/readonly/relevant values, the constraint and the preload.
    /// Expressions that are not constant become triggerables instead.
    /// </summary>
    public class DataBinding
    {
        public DataBinding(TreeReference nodeset)
        {
            Nodeset = nodeset;
            Key = RefUtils.Key(nodeset);
        }

        /// <summary>
        /// The generic reference of the bound nodes.
        /// </summary>
        public TreeReference Nodeset { get; private set; }

        /// <summary>
        /// The bound path by names ("/data/grp/q").
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// One of the Constants.DATATYPE_* codes; -1 when the bind gives no type.
        /// </summary>
        public int DataType { get; set; } = -1;

        public bool? Required { get; set; }
        public bool? ReadOnly { get; set; }
        public bool? Relevant { get; set; }

        public Constraint Constraint { get; set; }

        /// <summary>
        /// jr:preload and jr:preloadParams, e.g. "timestamp" / "start".
        /// </summary>
        public string PreloadHandler { get; set; }
        public string PreloadParams { get; set; }

        /// <summary>
        /// Gives the fixed bind values to one node.
        /// </summary>
        public void ApplyTo(TreeElement node)
        {
            if (DataType >= 0)
            {
                node.DataType = DataType;
            }
            if (Required.HasValue)
            {
                node.SetRequired(Required.Value);
            }
            if (ReadOnly.HasValue)
            {
                node.SetEnabled(!ReadOnly.Value);
            }
            if (Relevant.HasValue)
            {
                node.SetRelevant(Relevant.Value);
            }
        }
    }
}
