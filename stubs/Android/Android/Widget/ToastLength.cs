// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Widget
{
    /// <summary>How long a toast stays.</summary>
    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }
}
