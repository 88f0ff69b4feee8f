// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Java.Lang
{
    /// <summary>java.lang.Iterable, seen from .NET as a plain enumerable.</summary>
    public interface IIterable : System.Collections.IEnumerable
    {
    }
}
