using System.Collections.Generic;

namespace NRosa.Core.Util.Externalizable
{
    /// <summary>
    /// Wraps a list whose items may be of different types; each item is written tagged.
    /// </summary>
    public class ExtWrapListPoly
    {
        /// <summary>
        /// For reading.
        /// </summary>
        public ExtWrapListPoly()
        {
        }

        /// <summary>
        /// For writing.
        /// </summary>
        public ExtWrapListPoly(List<object> v)
        {
            Value = v;
        }

        public List<object> Value { get; }
    }
}
