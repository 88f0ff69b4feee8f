// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Runtime.InteropServices;

namespace Java.Interop
{
    /// <summary>One JNI call argument (an unmanaged union, used with stackalloc).</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct JniArgumentValue
    {
        [FieldOffset(0)] bool z;
        [FieldOffset(0)] int i;
        [FieldOffset(0)] long j;
        [FieldOffset(0)] IntPtr l;

        public JniArgumentValue(bool value) : this()
        {
            z = value;
        }

        public JniArgumentValue(int value) : this()
        {
            i = value;
        }

        public JniArgumentValue(long value) : this()
        {
            j = value;
        }

        public JniArgumentValue(IntPtr value) : this()
        {
            l = value;
        }
    }
}
