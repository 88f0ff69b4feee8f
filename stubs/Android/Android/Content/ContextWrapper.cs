// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Content
{
    /// <summary>A context that hands on to a base context (attached by the stand-in when the component starts).</summary>
    public class ContextWrapper : Context
    {
        Context baseContext;

        public ContextWrapper()
        {
        }

        public ContextWrapper(Context @base)
        {
            baseContext = @base;
        }

        protected ContextWrapper(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public Context BaseContext => baseContext;

        protected virtual void AttachBaseContext(Context @base)
        {
            baseContext = @base;
        }

        internal void AttachBase(Context @base) => AttachBaseContext(@base);
    }
}
