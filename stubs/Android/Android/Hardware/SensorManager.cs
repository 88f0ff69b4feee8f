// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.StandIn;

namespace Android.Hardware
{
    /// <summary>
    /// The sensor service. The device has an accelerometer and a magnetometer; they report only what the host
    /// delivers (<see cref="DeliverSensorEvent"/>, <see cref="DeliverAccuracyChange"/>) to the registered
    /// listeners, on the main thread. The rotation math is Android's.
    /// </summary>
    public class SensorManager : Java.Lang.Object
    {
        sealed class Registration
        {
            public ISensorEventListener Listener;
            public Sensor Sensor;
        }

        static readonly Dictionary<SensorType, Sensor> sensors = new Dictionary<SensorType, Sensor>
        {
            [SensorType.Accelerometer] = new Sensor(SensorType.Accelerometer),
            [SensorType.MagneticField] = new Sensor(SensorType.MagneticField),
        };

        static readonly List<Registration> registrations = new List<Registration>();

        internal SensorManager()
        {
        }

        public Sensor GetDefaultSensor(SensorType type)
        {
            return sensors.TryGetValue(type, out var sensor) ? sensor : null;
        }

        /// <summary>
        /// The requested delay is ignored, and listeners get events only when the host calls
        /// DeliverSensorEvent; on Android the delay sets how often readings arrive.
        /// </summary>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rateUs)
        {
            if (listener == null || sensor == null)
                return false;
            lock (registrations)
            {
                foreach (var r in registrations)
                    if (r.Listener == listener && r.Sensor == sensor)
                        return true;
                registrations.Add(new Registration { Listener = listener, Sensor = sensor });
            }
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (registrations)
                registrations.RemoveAll(r => r.Listener == listener);
        }

        /// <summary>Host hook: a reading of the given sensor (m/s² for the accelerometer, µT for the magnetometer).</summary>
        public static void DeliverSensorEvent(SensorType type, float[] values, SensorStatus accuracy = SensorStatus.AccuracyHigh)
        {
            if (!sensors.TryGetValue(type, out var sensor) || values == null)
                return;
            // The timestamp has only millisecond resolution, because it is uptime milliseconds
            // times a million, while Android's sensor timestamps are in nanoseconds.
            var timestamp = MainThread.UptimeMillis * 1000000L;
            foreach (var listener in ListenersOf(sensor))
            {
                // Each listener gets its own event and its own copy of the values, so it may keep
                // them. Android may reuse or overwrite the event object it passes, so an app must
                // not hold on to it.
                var e = new SensorEvent(sensor, (float[])values.Clone(), accuracy, timestamp);
                MainThread.Post(() => listener.OnSensorChanged(e));
            }
        }

        /// <summary>Host hook: the accuracy of the given sensor changed.</summary>
        public static void DeliverAccuracyChange(SensorType type, SensorStatus accuracy)
        {
            if (!sensors.TryGetValue(type, out var sensor))
                return;
            foreach (var listener in ListenersOf(sensor))
                MainThread.Post(() => listener.OnAccuracyChanged(sensor, accuracy));
        }

        static List<ISensorEventListener> ListenersOf(Sensor sensor)
        {
            var list = new List<ISensorEventListener>();
            lock (registrations)
                foreach (var r in registrations)
                    if (r.Sensor == sensor)
                        list.Add(r.Listener);
            return list;
        }

        /// <summary>
        /// Rotation matrix (and, when asked, inclination matrix) from gravity and geomagnetic vectors. False when the
        /// device is in free fall or the field is parallel to gravity.
        /// </summary>
        public static bool GetRotationMatrix(float[] R, float[] I, float[] gravity, float[] geomagnetic)
        {
            float ax = gravity[0], ay = gravity[1], az = gravity[2];
            float normsqA = ax * ax + ay * ay + az * az;
            const float g = 9.81f;
            const float freeFallGravitySquared = 0.01f * g * g;
            if (normsqA < freeFallGravitySquared)
                return false;
            float ex = geomagnetic[0], ey = geomagnetic[1], ez = geomagnetic[2];
            float hx = ey * az - ez * ay;
            float hy = ez * ax - ex * az;
            float hz = ex * ay - ey * ax;
            float normH = (float)Math.Sqrt(hx * hx + hy * hy + hz * hz);
            if (normH < 0.1f)
                return false;
            float invH = 1.0f / normH;
            hx *= invH;
            hy *= invH;
            hz *= invH;
            float invA = 1.0f / (float)Math.Sqrt(normsqA);
            ax *= invA;
            ay *= invA;
            az *= invA;
            float mx = ay * hz - az * hy;
            float my = az * hx - ax * hz;
            float mz = ax * hy - ay * hx;
            if (R != null)
            {
                if (R.Length == 9)
                {
                    R[0] = hx; R[1] = hy; R[2] = hz;
                    R[3] = mx; R[4] = my; R[5] = mz;
                    R[6] = ax; R[7] = ay; R[8] = az;
                }
                else if (R.Length == 16)
                {
                    R[0] = hx; R[1] = hy; R[2] = hz; R[3] = 0;
                    R[4] = mx; R[5] = my; R[6] = mz; R[7] = 0;
                    R[8] = ax; R[9] = ay; R[10] = az; R[11] = 0;
                    R[12] = 0; R[13] = 0; R[14] = 0; R[15] = 1;
                }
            }
            if (I != null)
            {
                float invE = 1.0f / (float)Math.Sqrt(ex * ex + ey * ey + ez * ez);
                float c = (ex * mx + ey * my + ez * mz) * invE;
                float s = (ex * ax + ey * ay + ez * az) * invE;
                if (I.Length == 9)
                {
                    I[0] = 1; I[1] = 0; I[2] = 0;
                    I[3] = 0; I[4] = c; I[5] = s;
                    I[6] = 0; I[7] = -s; I[8] = c;
                }
                else if (I.Length == 16)
                {
                    I[0] = 1; I[1] = 0; I[2] = 0; I[3] = 0;
                    I[4] = 0; I[5] = c; I[6] = s; I[7] = 0;
                    I[8] = 0; I[9] = -s; I[10] = c; I[11] = 0;
                    I[12] = 0; I[13] = 0; I[14] = 0; I[15] = 1;
                }
            }
            return true;
        }

        /// <summary>Rotates a rotation matrix so the device's X and Y axes map onto the given world axes.</summary>
        public static bool RemapCoordinateSystem(float[] inR, Axis X, Axis Y, float[] outR)
        {
            if (inR == outR)
            {
                var temp = new float[outR.Length];
                if (!Remap(inR, (int)X, (int)Y, temp))
                    return false;
                Array.Copy(temp, outR, outR.Length);
                return true;
            }
            return Remap(inR, (int)X, (int)Y, outR);
        }

        static bool Remap(float[] inR, int X, int Y, float[] outR)
        {
            int length = outR.Length;
            if (inR.Length != length)
                return false;
            if ((X & 0x7C) != 0 || (Y & 0x7C) != 0)
                return false;
            if ((X & 0x3) == 0 || (Y & 0x3) == 0)
                return false;
            if ((X & 0x3) == (Y & 0x3))
                return false;
            int Z = X ^ Y;
            int x = (X & 0x3) - 1;
            int y = (Y & 0x3) - 1;
            int z = (Z & 0x3) - 1;
            int axisY = (z + 1) % 3;
            int axisZ = (z + 2) % 3;
            if (((x ^ axisY) | (y ^ axisZ)) != 0)
                Z ^= 0x80;
            bool sx = X >= 0x80;
            bool sy = Y >= 0x80;
            bool sz = Z >= 0x80;
            int rowLength = length == 16 ? 4 : 3;
            for (int j = 0; j < 3; j++)
            {
                int offset = j * rowLength;
                for (int i = 0; i < 3; i++)
                {
                    if (x == i)
                        outR[offset + i] = sx ? -inR[offset + 0] : inR[offset + 0];
                    if (y == i)
                        outR[offset + i] = sy ? -inR[offset + 1] : inR[offset + 1];
                    if (z == i)
                        outR[offset + i] = sz ? -inR[offset + 2] : inR[offset + 2];
                }
            }
            if (length == 16)
            {
                outR[3] = outR[7] = outR[11] = outR[12] = outR[13] = outR[14] = 0;
                outR[15] = 1;
            }
            return true;
        }

        /// <summary>Azimuth, pitch and roll in radians from a rotation matrix.</summary>
        public static float[] GetOrientation(float[] R, float[] values)
        {
            if (R.Length == 9)
            {
                values[0] = (float)Math.Atan2(R[1], R[4]);
                values[1] = (float)Math.Asin(-R[7]);
                values[2] = (float)Math.Atan2(-R[6], R[8]);
            }
            else
            {
                values[0] = (float)Math.Atan2(R[1], R[5]);
                values[1] = (float)Math.Asin(-R[9]);
                values[2] = (float)Math.Atan2(-R[8], R[10]);
            }
            return values;
        }
    }
}
