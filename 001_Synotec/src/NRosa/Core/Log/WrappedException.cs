using System;

namespace NRosa.Core.Log
{
    /// <summary>
    /// An exception carrying another one: the message is the given one, or else the wrapped
    /// exception's type and message.
    /// </summary>
    public class WrappedException : Exception
    {
        public WrappedException(string message) : base(message)
        {
        }

        public WrappedException(Exception child) : this(null, child)
        {
        }

        public WrappedException(string message, Exception child) : base(BuildMessage(message, child), child)
        {
        }

        private static string BuildMessage(string message, Exception child)
        {
            if (child == null || !string.IsNullOrEmpty(message))
            {
                return message;
            }
            return child.GetType().Name + ": " + child.Message;
        }
    }
}
