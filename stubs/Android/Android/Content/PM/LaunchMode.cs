// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content.PM
{
    /// <summary>LaunchMode values of the Android API (an activity's android:launchMode).</summary>
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }
}
