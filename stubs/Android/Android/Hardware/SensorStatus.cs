// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Hardware
{
    /// <summary>Sensor accuracy (SensorManager.SENSOR_STATUS_*).</summary>
    public enum SensorStatus
    {
        NoContact = -1,
        Unreliable = 0,
        AccuracyLow = 1,
        AccuracyMedium = 2,
        AccuracyHigh = 3,
    }
}
