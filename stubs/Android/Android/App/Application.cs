// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;

namespace Android.App
{
    /// <summary>The app's process-wide context.</summary>
    public class Application : ContextWrapper
    {
        internal static readonly Application Instance = new Application();

        public Application()
        {
        }

        protected Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>The application context (never null).</summary>
        public static Context Context => Instance;

        public override Context ApplicationContext => Instance;
    }
}
