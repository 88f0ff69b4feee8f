// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.App
{
    /// <summary>Activity result codes.</summary>
    public enum Result
    {
        Ok = -1,
        Canceled = 0,
        FirstUser = 1,
    }
}
