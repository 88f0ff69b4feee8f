// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>Surface types (deprecated, ignored).</summary>
    public enum SurfaceType
    {
        Normal = 0,
        Hardware = 1,
        Gpu = 2,
        PushBuffers = 3,
    }
}
