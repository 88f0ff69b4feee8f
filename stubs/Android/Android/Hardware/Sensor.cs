// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Hardware
{
    /// <summary>One of the device's sensors.</summary>
    public sealed class Sensor : Java.Lang.Object
    {
        internal Sensor(SensorType type)
        {
            Type = type;
        }

        public SensorType Type { get; }
    }
}
