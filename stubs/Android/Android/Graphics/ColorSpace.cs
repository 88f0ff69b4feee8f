// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>Colour space (type only: imported with 'using static', so it keeps no nested types).</summary>
    public abstract class ColorSpace : Java.Lang.Object
    {
    }
}
