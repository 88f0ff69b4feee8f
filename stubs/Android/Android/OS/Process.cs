// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>The app process.</summary>
    public class Process : Java.Lang.Object
    {
        public static int MyPid() => System.Environment.ProcessId;

        /// <summary>Android kills the process; the stand-in finishes every activity instead.</summary>
        public static void KillProcess(int pid)
        {
            if (pid == MyPid())
                Android.StandIn.Host.FinishAll();
        }
    }
}
