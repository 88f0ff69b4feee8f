// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Runtime;

namespace Android.App
{
    /// <summary>A (platform) fragment: a piece of an activity with a tag, placed in a container view.</summary>
    public class Fragment : Java.Lang.Object
    {
        public Fragment()
        {
        }

        protected Fragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public string Tag { get; internal set; }

        public int Id { get; internal set; }

        public Activity Activity { get; internal set; }

        public bool IsAdded => Activity != null;
    }
}
