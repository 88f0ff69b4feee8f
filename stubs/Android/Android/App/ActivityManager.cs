// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using System.Linq;
using Android.StandIn;

namespace Android.App
{
    /// <summary>Running processes: the app's own, in the foreground while one of its activities is resumed, else cached.</summary>
    public class ActivityManager : Java.Lang.Object
    {
        internal ActivityManager()
        {
        }

        public IList<RunningAppProcessInfo> RunningAppProcesses
        {
            get
            {
                bool foreground = Host.Activities.Any(a => a.State == Activity.LifecycleState.Resumed);
                return new List<RunningAppProcessInfo>
                {
                    new RunningAppProcessInfo(Host.PackageName, foreground ? Importance.Foreground : Importance.Cached),
                };
            }
        }

        /// <summary>A running process.</summary>
        public class RunningAppProcessInfo : Java.Lang.Object
        {
            internal RunningAppProcessInfo(string processName, Importance importance)
            {
                ProcessName = processName;
                Importance = importance;
            }

            public string ProcessName { get; }

            public Importance Importance { get; }

            public int Pid => System.Environment.ProcessId;
        }
    }
}
