// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>java.lang.UnsupportedOperationException.</summary>
    public class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException()
        {
        }

        public UnsupportedOperationException(string message) : base(message)
        {
        }
    }
}
