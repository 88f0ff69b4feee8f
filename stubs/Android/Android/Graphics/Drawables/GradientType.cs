// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics.Drawables
{
    /// <summary>Gradient kinds.</summary>
    public enum GradientType
    {
        LinearGradient = 0,
        RadialGradient = 1,
        SweepGradient = 2,
    }
}
