// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Runtime;

namespace Android.Hardware
{
    /// <summary>Receives sensor readings and accuracy changes.</summary>
    public interface ISensorEventListener : IJavaObject
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);

        void OnSensorChanged(SensorEvent e);
    }
}
