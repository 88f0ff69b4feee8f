// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content.PM
{
    /// <summary>Permission values of the Android API.</summary>
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}
