// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.Runtime
{
    /// <summary>JNI environment: Java strings are kept in a handle table, objects give their peer handle.</summary>
    public static class JNIEnv
    {
        static long next = 0x7000_0000;
        static readonly Dictionary<IntPtr, string> strings = new Dictionary<IntPtr, string>();

        public static IntPtr NewString(string text)
        {
            if (text == null)
                return IntPtr.Zero;
            var h = new IntPtr(Interlocked.Increment(ref next));
            lock (strings)
                strings[h] = text;
            return h;
        }

        public static string GetString(IntPtr handle, JniHandleOwnership transfer)
        {
            if (handle == IntPtr.Zero)
                return null;
            lock (strings)
            {
                strings.TryGetValue(handle, out var s);
                if (transfer != JniHandleOwnership.DoNotTransfer)
                    strings.Remove(handle);
                return s;
            }
        }

        public static void DeleteLocalRef(IntPtr handle)
        {
            lock (strings)
                strings.Remove(handle);
        }

        public static IntPtr ToLocalJniHandle(IJavaObject value)
        {
            return value?.Handle ?? IntPtr.Zero;
        }
    }
}
