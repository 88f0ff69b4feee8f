// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>java.lang.Exception.</summary>
    public class Exception : Throwable
    {
        public Exception()
        {
        }

        public Exception(string message) : base(message)
        {
        }
    }
}
