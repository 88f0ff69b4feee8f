// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>Clocks.</summary>
    public static class SystemClock
    {
        public static long UptimeMillis() => Android.StandIn.MainThread.UptimeMillis;

        public static long ElapsedRealtime() => Android.StandIn.MainThread.UptimeMillis;
    }
}
