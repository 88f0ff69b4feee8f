using System;
using System.Collections;

namespace NRosa.Core.Util.Externalizable
{
    /// <summary>
    /// Wraps a dictionary whose keys and values are of one known type each.
    /// </summary>
    public class ExtWrapMap
    {
        /// <summary>
        /// For reading: the key and value types; reading gives a Dictionary of them.
        /// </summary>
        public ExtWrapMap(Type k, Type v)
        {
            KeyType = k;
            ValueType = v;
        }

        /// <summary>
        /// For writing.
        /// </summary>
        public ExtWrapMap(IDictionary d)
        {
            Value = d;
        }

        public Type KeyType { get; }

        public Type ValueType { get; }

        public IDictionary Value { get; }
    }
}
