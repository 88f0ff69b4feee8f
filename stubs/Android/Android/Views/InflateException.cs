// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Views
{
    /// <summary>A layout could not be inflated.</summary>
    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message)
        {
        }

        public InflateException(string message, Exception inner) : base(message)
        {
            InnerCause = inner;
        }

        public Exception InnerCause { get; }
    }
}
