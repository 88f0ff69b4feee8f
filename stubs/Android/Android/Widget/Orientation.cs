// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Widget
{
    /// <summary>Direction a LinearLayout stacks its children in.</summary>
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }
}
