// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Views
{
    /// <summary>Placement of content within a container.</summary>
    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        AxisSpecified = 1,
        AxisPullBefore = 2,
        AxisPullAfter = 4,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        FillHorizontal = 7,
        HorizontalGravityMask = 7,
        CenterVertical = 16,
        Top = 48,
        Bottom = 80,
        FillVertical = 112,
        VerticalGravityMask = 112,
        Center = 17,
        Fill = 119,
        ClipHorizontal = 8,
        ClipVertical = 128,
        RelativeLayoutDirection = 8388608,
        Start = 8388611,
        End = 8388613,
        RelativeHorizontalGravityMask = 8388615,
    }
}
