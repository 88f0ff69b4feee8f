using NRosa.Core.Model.Instance;

namespace NRosa.Core.Model
{
    /// <summary>
    /// A group or repeat of the body. A repeat binds to its repeated node (generic reference);
    /// jr:count gives the node holding the number of repetitions.
    /// </summary>
    public class GroupDef : FormElementBase
    {
        private bool _repeat;
        private TreeReference _countReference;

        public GroupDef()
        {
            Children = new List<FormElementBase>();
        }

        public bool GetRepeat()
        {
            return _repeat;
        }

        public void SetRepeat(bool repeat)
        {
            _repeat = repeat;
        }

        /// <summary>
        /// The jr:count node (generic reference), or null when the user controls the repetitions.
        /// </summary>
        public TreeReference GetCountReference()
        {
            return _countReference;
        }

        public void SetCountReference(TreeReference countReference)
        {
            _countReference = countReference;
        }

        /// <summary>
        /// A field list: all its questions are shown on one screen (appearance "field-list").
        /// </summary>
        public bool IsPage { get; set; }

        /// <summary>
        /// Repetitions cannot be added or removed by the user (jr:noAddRemove, or a jr:count).
        /// </summary>
        public bool DontAllowRepeatDelete { get; set; }
    }
}
