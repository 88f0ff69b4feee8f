// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Graphics.Drawables
{
    /// <summary>Shapes of a GradientDrawable.</summary>
    public enum ShapeType
    {
        Rectangle = 0,
        Oval = 1,
        Line = 2,
        Ring = 3,
    }
}
