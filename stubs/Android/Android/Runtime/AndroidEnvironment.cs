// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Runtime
{
    /// <summary>Process-wide runtime hooks.</summary>
    public static class AndroidEnvironment
    {
        /// <summary>Raised for an exception that escapes managed code on the main thread.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static bool RaiseUnhandled(Exception e)
        {
            var handler = UnhandledExceptionRaiser;
            if (handler == null)
                return false;
            var args = new RaiseThrowableEventArgs(e);
            handler(null, args);
            return args.Handled;
        }
    }
}
