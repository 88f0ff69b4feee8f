// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    /// <summary>A view with its own drawing surface. No surface exists here: the holder keeps its callbacks, none fires.</summary>
    public class SurfaceView : View
    {
        readonly SurfaceHolder holder = new SurfaceHolder();

        public SurfaceView(Context context) : base(context)
        {
        }

        public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public SurfaceView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected SurfaceView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public ISurfaceHolder Holder => holder;

        sealed class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
        {
            internal readonly List<ISurfaceHolderCallback> callbacks = new List<ISurfaceHolderCallback>();

            public void AddCallback(ISurfaceHolderCallback callback)
            {
                if (callback != null && !callbacks.Contains(callback))
                    callbacks.Add(callback);
            }

            public void RemoveCallback(ISurfaceHolderCallback callback) => callbacks.Remove(callback);

            public void SetType(SurfaceType type)
            {
            }

            public void SetFixedSize(int width, int height)
            {
            }

            public void SetKeepScreenOn(bool screenOn)
            {
            }
        }
    }
}
