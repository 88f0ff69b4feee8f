// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>The window manager service.</summary>
    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }
}
