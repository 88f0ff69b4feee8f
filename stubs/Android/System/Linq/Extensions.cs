// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections;

namespace System.Linq
{
    /// <summary>The enumeration helper Mono.Android adds for Java iterables.</summary>
    public static class Extensions
    {
        public static IEnumerable ToEnumerable(this Java.Lang.IIterable source)
        {
            return source;
        }
    }
}
