// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Runtime;
using Java.Interop;

namespace Java.Lang
{
    /// <summary>
    /// Root of every Java peer. There is no JVM here: a handle is a unique number handed out on demand,
    /// and peers can be found again by it (GetObject).
    /// </summary>
    public class Object : IJavaObject, IJavaPeerable, IDisposable
    {
        static long nextHandle = 0x1000;
        static readonly Dictionary<IntPtr, WeakReference<Object>> peers = new Dictionary<IntPtr, WeakReference<Object>>();

        IntPtr handle;

        public Object()
        {
        }

        public Object(IntPtr handle, JniHandleOwnership transfer)
        {
            SetHandle(handle, transfer);
        }

        public IntPtr Handle
        {
            get
            {
                if (handle == IntPtr.Zero && !IsDisposed)
                    SetHandle(new IntPtr(Interlocked.Increment(ref nextHandle)), JniHandleOwnership.DoNotTransfer);
                return handle;
            }
        }

        public bool IsDisposed { get; private set; }

        public virtual JniPeerMembers JniPeerMembers => null;

        protected virtual IntPtr ThresholdClass => IntPtr.Zero;

        protected virtual Type ThresholdType => GetType();

        protected void SetHandle(IntPtr value, JniHandleOwnership transfer)
        {
            handle = value;
            if (value != IntPtr.Zero)
                lock (peers)
                    peers[value] = new WeakReference<Object>(this);
        }

        public static T GetObject<T>(IntPtr jnienv, IntPtr handle, JniHandleOwnership transfer) where T : class
        {
            return GetObject<T>(handle, transfer);
        }

        public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class
        {
            if (handle == IntPtr.Zero)
                return null;
            lock (peers)
                if (peers.TryGetValue(handle, out var weak) && weak.TryGetTarget(out var peer))
                    return peer as T;
            // A handle with no live registered peer gives null in this stub, unlike Mono.Android,
            // which builds a new managed wrapper for the Java object.
            return null;
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            Dispose(true);
            IsDisposed = true;
            if (handle != IntPtr.Zero)
                lock (peers)
                    peers.Remove(handle);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public static implicit operator Object(int value) => new Integer(value);

        public static implicit operator Object(bool value) => new Boolean(value);

        public static implicit operator Object(long value) => new Long(value);

        public static implicit operator Object(double value) => new Double(value);

        public static implicit operator Object(string value) => value == null ? null : new String(value);

        public static explicit operator int(Object value) => ((Number)value).IntValue();

        public static explicit operator long(Object value) => ((Number)value).LongValue();

        public static explicit operator double(Object value) => ((Number)value).DoubleValue();

        public static explicit operator bool(Object value) => ((Boolean)value).BooleanValue();

        public static explicit operator string(Object value) => value?.ToString();

        public override string ToString()
        {
            // This stub builds the text from the .NET type name, unlike Mono.Android, which calls
            // the Java toString().
            return GetType().FullName + "@" + GetHashCode().ToString("x");
        }
    }
}
