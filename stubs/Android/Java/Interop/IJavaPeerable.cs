// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Java.Interop
{
    /// <summary>A managed peer of a Java object.</summary>
    public interface IJavaPeerable : IDisposable
    {
    }
}
