// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Views;

namespace Android.StandIn
{
    /// <summary>The window manager service object.</summary>
    sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }
}
