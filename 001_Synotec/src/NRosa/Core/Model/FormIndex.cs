using NRosa.Core.Model.Instance;

namespace NRosa.Core.Model
{
    /// <summary>
    /// A position in the form: one level per element on the way down the definition tree, each
    /// with its child position, its repeat instance (-1 for non-repeats) and the instance
    /// reference of the element at that level. Two special indexes stand before the first and
    /// after the last element.
    /// </summary>
    public class FormIndex : IComparable<FormIndex>
    {
        private readonly bool _beginningOfForm;
        private readonly bool _endOfForm;
        private readonly int _localIndex;
        private readonly int _instanceIndex = -1;
        private readonly FormIndex _nextLevel;
        private readonly TreeReference _reference;

        private FormIndex(bool beginning, bool end)
        {
            _beginningOfForm = beginning;
            _endOfForm = end;
            _localIndex = beginning ? -1 : int.MaxValue;
        }

        /// <summary>
        /// A terminal level.
        /// </summary>
        public FormIndex(int localIndex, int instanceIndex, TreeReference reference)
        {
            _localIndex = localIndex;
            _instanceIndex = instanceIndex;
            _reference = reference;
        }

        public FormIndex(FormIndex nextLevel, int localIndex, int instanceIndex, TreeReference reference)
        {
            _nextLevel = nextLevel;
            _localIndex = localIndex;
            _instanceIndex = instanceIndex;
            _reference = reference;
        }

        public static FormIndex CreateBeginningOfFormIndex()
        {
            return new FormIndex(true, false);
        }

        public static FormIndex CreateEndOfFormIndex()
        {
            return new FormIndex(false, true);
        }

        public bool IsBeginningOfFormIndex()
        {
            return _beginningOfForm;
        }

        public bool IsEndOfFormIndex()
        {
            return _endOfForm;
        }

        public bool IsInForm()
        {
            return !_beginningOfForm && !_endOfForm;
        }

        public bool IsTerminal()
        {
            return _nextLevel == null;
        }

        public FormIndex GetNextLevel()
        {
            return _nextLevel;
        }

        public int GetLocalIndex()
        {
            return _localIndex;
        }

        /// <summary>
        /// The repeat instance of the element this index points at (its last level); -1 when that
        /// element is not a repeat.
        /// </summary>
        public int GetInstanceIndex()
        {
            return GetTerminal()._instanceIndex;
        }

        /// <summary>
        /// The repeat instance at this level; -1 when the element at this level is not a repeat.
        /// </summary>
        public int GetLocalInstanceIndex()
        {
            return _instanceIndex;
        }

        /// <summary>
        /// Same as GetInstanceIndex: the multiplicity of the element pointed at.
        /// </summary>
        public int GetXElementMultiplicity()
        {
            return GetTerminal()._instanceIndex;
        }

        /// <summary>
        /// Instance reference of the element pointed at.
        /// </summary>
        public TreeReference GetReference()
        {
            return GetTerminal()._reference;
        }

        /// <summary>
        /// Instance reference of the element at this level.
        /// </summary>
        public TreeReference GetLocalReference()
        {
            return _reference;
        }

        public FormIndex GetTerminal()
        {
            FormIndex walker = this;
            while (walker._nextLevel != null)
            {
                walker = walker._nextLevel;
            }
            return walker;
        }

        public int GetDepth()
        {
            if (!IsInForm())
            {
                return 0;
            }
            int depth = 0;
            for (FormIndex walker = this; walker != null; walker = walker._nextLevel)
            {
                depth++;
            }
            return depth;
        }

        /// <summary>
        /// The levels of this index above subIndex (which must be one of its own lower parts):
        /// the whole index for null, null when subIndex is this index or not a part of it.
        /// </summary>
        public FormIndex Diff(FormIndex subIndex)
        {
            if (subIndex == null)
            {
                return this;
            }
            if (!IsSubIndex(this, subIndex) || subIndex.Equals(this))
            {
                return null;
            }
            return new FormIndex(_nextLevel.Diff(subIndex), _localIndex, _instanceIndex, _reference);
        }

        /// <summary>
        /// True when child is parent itself or one of its lower parts.
        /// </summary>
        public static bool IsSubIndex(FormIndex parent, FormIndex child)
        {
            for (FormIndex walker = parent; walker != null; walker = walker._nextLevel)
            {
                if (walker.Equals(child))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when child points strictly below the element parent points at (same positions and
        /// instances on every level of parent, and deeper).
        /// </summary>
        public static bool IsSubXElement(FormIndex parent, FormIndex child)
        {
            if (parent == null || child == null || !parent.IsInForm() || !child.IsInForm())
            {
                return false;
            }
            FormIndex p = parent, c = child;
            while (p != null)
            {
                if (c == null || p._localIndex != c._localIndex || p._instanceIndex != c._instanceIndex)
                {
                    return false;
                }
                p = p._nextLevel;
                c = c._nextLevel;
            }
            return c != null;
        }

        public int CompareTo(FormIndex o)
        {
            if (o == null)
            {
                return 1;
            }
            if (_beginningOfForm)
            {
                return o._beginningOfForm ? 0 : -1;
            }
            if (_endOfForm)
            {
                return o._endOfForm ? 0 : 1;
            }
            if (o._beginningOfForm)
            {
                return 1;
            }
            if (o._endOfForm)
            {
                return -1;
            }
            if (_localIndex != o._localIndex)
            {
                return _localIndex < o._localIndex ? -1 : 1;
            }
            if (_instanceIndex != o._instanceIndex)
            {
                return _instanceIndex < o._instanceIndex ? -1 : 1;
            }
            if ((_nextLevel == null) != (o._nextLevel == null))
            {
                return _nextLevel == null ? -1 : 1;
            }
            return _nextLevel == null ? 0 : _nextLevel.CompareTo(o._nextLevel);
        }

        public override bool Equals(object o)
        {
            return o is FormIndex other && CompareTo(other) == 0;
        }

        public override int GetHashCode()
        {
            int hash = _beginningOfForm ? 1 : _endOfForm ? 2 : 3;
            for (FormIndex walker = this; walker != null; walker = walker._nextLevel)
            {
                hash = hash * 31 + walker._localIndex;
                hash = hash * 31 + walker._instanceIndex;
            }
            return hash;
        }
    }
}
