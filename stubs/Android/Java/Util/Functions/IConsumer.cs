// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Runtime;

namespace Java.Util.Functions
{
    /// <summary>java.util.function.Consumer, named only as a Java peer type.</summary>
    public interface IConsumer : IJavaObject
    {
    }
}
