// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>java.lang.RuntimeException.</summary>
    public class RuntimeException : Exception
    {
        public RuntimeException()
        {
        }

        public RuntimeException(string message) : base(message)
        {
        }
    }
}
