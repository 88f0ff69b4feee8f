// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.StandIn;

namespace Android.OS
{
    /// <summary>Posts work onto the main thread's queue.</summary>
    public class Handler : Java.Lang.Object
    {
        public Handler()
        {
        }

        public Handler(Looper looper)
        {
        }

        public Looper Looper => Looper.MainLooper;

        public bool Post(Action action)
        {
            MainThread.Post(action, this);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            MainThread.PostDelayed(action, delayMillis, this);
            return true;
        }

        public void RemoveCallbacks(Action action) => MainThread.RemoveCallbacks(this, action);

        public void RemoveCallbacksAndMessages(Java.Lang.Object token) => MainThread.RemoveCallbacks(this);
    }
}
