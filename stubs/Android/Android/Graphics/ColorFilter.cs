// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics
{
    /// <summary>A colour filter (held only).</summary>
    public class ColorFilter : Java.Lang.Object
    {
    }
}
