// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Hardware
{
    /// <summary>One reading of a sensor.</summary>
    public class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, float[] values, SensorStatus accuracy, long timestamp)
        {
            Sensor = sensor;
            Values = values;
            Accuracy = accuracy;
            Timestamp = timestamp;
        }

        public Sensor Sensor { get; }

        public IList<float> Values { get; }

        public SensorStatus Accuracy { get; }

        /// <summary>Nanoseconds of uptime when the reading was taken.</summary>
        public long Timestamp { get; }
    }
}
