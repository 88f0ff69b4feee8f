// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Java.Interop
{
    /// <summary>A JNI object reference: only its handle.</summary>
    public struct JniObjectReference
    {
        public JniObjectReference(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
