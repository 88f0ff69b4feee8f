// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>java.lang.IndexOutOfBoundsException.</summary>
    public class IndexOutOfBoundsException : RuntimeException
    {
        public IndexOutOfBoundsException()
        {
        }

        public IndexOutOfBoundsException(string message) : base(message)
        {
        }
    }
}
