// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.StandIn;

namespace Android.OS
{
    /// <summary>A thread's message loop; only the main one exists here (the stand-in's MainThread queue).</summary>
    public sealed class Looper : Java.Lang.Object
    {
        Looper()
        {
        }

        public static Looper MainLooper { get; } = new Looper();

        /// <summary>The main looper on the UI thread, null elsewhere.</summary>
        public static Looper MyLooper() => MainThread.IsMainThread ? MainLooper : null;

        public bool IsCurrentThread => MainThread.IsMainThread;
    }
}
