// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>A clickable text view.</summary>
    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Init();
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Init();
        }

        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Init();
        }

        public Button(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
            Init();
        }

        protected Button(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Init();
        }

        void Init()
        {
            Clickable = true;
            Focusable = true;
            Gravity = Android.Views.GravityFlags.Center;
        }
    }
}
