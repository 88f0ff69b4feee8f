using System;

namespace NRosa.Core.Util.Externalizable
{
    /// <summary>
    /// Wraps a value written with its type tag, so it can be read back without knowing its type.
    /// </summary>
    public class ExtWrapTagged
    {
        /// <summary>
        /// For reading: the expected type (informative, the tag decides).
        /// </summary>
        public ExtWrapTagged(Type t)
        {
            ExpectedType = t;
        }

        /// <summary>
        /// For writing.
        /// </summary>
        public ExtWrapTagged(object o)
        {
            Value = o;
        }

        public Type ExpectedType { get; }

        public object Value { get; }
    }
}
