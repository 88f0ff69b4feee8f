// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Hardware
{
    /// <summary>Sensor kinds (the values of android.hardware.Sensor.TYPE_*).</summary>
    public enum SensorType
    {
        Accelerometer = 1,
        MagneticField = 2,
    }
}
