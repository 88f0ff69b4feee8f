using System;
namespace NRosa.Core.Log
{
    // For exceptions that need to cause an immediate, non-crash exit
    public class FatalException : WrappedException
    {
        /// <summary>
        /// The parameterless form uses an empty message rather than null.
        /// </summary>
        public FatalException() : this(String.Empty) { }
        public FatalException(string message) : base(message) { }
        public FatalException(Exception child) : base(child) { }
        public FatalException(string message, Exception child) : base(message, child) { }
    }
}
