// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content.Res
{
    /// <summary>Screen orientation of a configuration.</summary>
    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2,
    }
}
