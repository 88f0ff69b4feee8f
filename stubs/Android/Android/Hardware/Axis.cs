// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Hardware
{
    /// <summary>Axes for SensorManager.RemapCoordinateSystem; bit 0x80 marks the negative direction.</summary>
    public enum Axis
    {
        X = 1,
        Y = 2,
        Z = 3,
        MinusX = 0x81,
        MinusY = 0x82,
        MinusZ = 0x83,
    }
}
