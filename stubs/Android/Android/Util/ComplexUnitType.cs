// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Util
{
    /// <summary>Units of a dimension.</summary>
    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
        Pt = 3,
        In = 4,
        Mm = 5,
    }
}
