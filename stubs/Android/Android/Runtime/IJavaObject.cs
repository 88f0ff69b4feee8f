// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Runtime
{
    /// <summary>A managed object with a (stand-in) Java peer handle.</summary>
    public interface IJavaObject : IDisposable
    {
        IntPtr Handle { get; }
    }
}
