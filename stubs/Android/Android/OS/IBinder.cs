// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>A remotable object token (a window token here).</summary>
    public interface IBinder : Android.Runtime.IJavaObject
    {
    }
}
