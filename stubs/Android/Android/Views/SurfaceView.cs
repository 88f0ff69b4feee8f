// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// A view with its own drawing surface (nothing is drawn on it here). As on Android, the surface exists while the view
    /// is attached to a window, shown and laid out with a size: after each layout pass the holder's callbacks get
    /// SurfaceCreated then SurfaceChanged (again on a new size), and SurfaceDestroyed when it is hidden or detached.
    /// </summary>
    public class SurfaceView : View
    {
        readonly SurfaceHolder holder = new SurfaceHolder();
        ViewTreeObserver observer;
        bool hasSurface;
        int surfaceWidth, surfaceHeight;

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

        internal override void DispatchAttachedToWindow()
        {
            base.DispatchAttachedToWindow();
            observer = ViewTreeObserver;
            observer.GlobalLayout += UpdateSurface;
        }

        internal override void DispatchDetachedFromWindow()
        {
            if (observer != null)
                observer.GlobalLayout -= UpdateSurface;
            observer = null;
            SetSurface(false);
            base.DispatchDetachedFromWindow();
        }

        void UpdateSurface(object sender, EventArgs e) => SetSurface(IsAttachedToWindow && IsShown && Width > 0 && Height > 0);

        void SetSurface(bool wanted)
        {
            if (!wanted)
            {
                if (hasSurface)
                {
                    hasSurface = false;
                    foreach (var cb in holder.callbacks.ToArray())
                        cb.SurfaceDestroyed(holder);
                }
                return;
            }
            if (!hasSurface)
            {
                hasSurface = true;
                surfaceWidth = surfaceHeight = 0;
                foreach (var cb in holder.callbacks.ToArray())
                    cb.SurfaceCreated(holder);
            }
            if (surfaceWidth != Width || surfaceHeight != Height)
            {
                surfaceWidth = Width;
                surfaceHeight = Height;
                foreach (var cb in holder.callbacks.ToArray())
                    cb.SurfaceChanged(holder, Android.Graphics.Format.Rgb565, Width, Height);
            }
        }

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
