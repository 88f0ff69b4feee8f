// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>Pixel formats.</summary>
    public enum Format
    {
        Unknown = 0,
        Rgba8888 = 1,
        Rgbx8888 = 2,
        Rgb888 = 3,
        Rgb565 = 4,
        Translucent = -3,
        Transparent = -2,
        Opaque = -1,
    }
}
