using System;

namespace NRosa.Core.Model.Instance
{
    /// <summary>
    /// A reference that does not point where an operation needs it to, such as a repeat instance
    /// that cannot be created.
    /// </summary>
    public class InvalidReferenceException : Exception
    {
        public InvalidReferenceException(string message) : base(message)
        {
        }
    }
}
