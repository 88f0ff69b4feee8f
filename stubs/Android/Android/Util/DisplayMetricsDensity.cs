// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Util
{
    /// <summary>Density buckets in dots per inch.</summary>
    public enum DisplayMetricsDensity
    {
        Low = 120,
        Medium = 160,
        Default = 160,
        High = 240,
        Xhigh = 320,
        D420 = 420,
        Xxhigh = 480,
        Xxxhigh = 640,
    }
}
