// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Hardware
{
    /// <summary>
    /// The Earth's magnetic field at a place, from the main field model (IGRF, epoch 2020) cut off at degree 4:
    /// declination within a few degrees of the full model away from the magnetic poles. The time is not used
    /// (no secular variation) and latitude is taken as geocentric.
    /// </summary>
    public class GeomagneticField : Java.Lang.Object
    {
        const double EarthRadiusKm = 6371.2;

        // Schmidt semi-normalised Gauss coefficients g(n,m), h(n,m) in nT, for n = 1..4, m = 0..n.
        static readonly double[,] G =
        {
            { 0, 0, 0, 0, 0 },
            { -29404.8, -1450.9, 0, 0, 0 },
            { -2499.6, 2982.0, 1677.0, 0, 0 },
            { 1363.2, -2381.2, 1236.2, 525.7, 0 },
            { 903.0, 809.5, 86.3, -309.4, 48.0 },
        };

        static readonly double[,] H =
        {
            { 0, 0, 0, 0, 0 },
            { 0, 4652.5, 0, 0, 0 },
            { 0, -2991.6, -734.6, 0, 0 },
            { 0, -82.1, 241.9, -543.4, 0 },
            { 0, 281.9, -158.4, 199.7, -349.7 },
        };

        public GeomagneticField(float gdLatitudeDeg, float gdLongitudeDeg, float altitudeMeters, long timeMillis)
        {
            double theta = (90.0 - Math.Max(-89.99, Math.Min(89.99, (double)gdLatitudeDeg))) * Math.PI / 180.0;
            double lambda = gdLongitudeDeg * Math.PI / 180.0;
            double ratio = EarthRadiusKm / (EarthRadiusKm + altitudeMeters / 1000.0);
            const double step = 1e-6;
            double north = 0, east = 0;
            for (int n = 1; n <= 4; n++)
            {
                double scale = Math.Pow(ratio, n + 2);
                for (int m = 0; m <= n; m++)
                {
                    double cos = Math.Cos(m * lambda), sin = Math.Sin(m * lambda);
                    double dP = (Schmidt(n, m, theta + step) - Schmidt(n, m, theta - step)) / (2 * step);
                    north += scale * (G[n, m] * cos + H[n, m] * sin) * dP;
                    east += scale * m * (G[n, m] * sin - H[n, m] * cos) * Schmidt(n, m, theta) / Math.Sin(theta);
                }
            }
            Declination = (float)(Math.Atan2(east, north) * 180.0 / Math.PI);
        }

        /// <summary>Degrees east of true north that the compass points.</summary>
        public float Declination { get; }

        /// <summary>Schmidt semi-normalised associated Legendre function P(n,m) of cos(theta).</summary>
        static double Schmidt(int n, int m, double theta)
        {
            double x = Math.Cos(theta), s = Math.Sin(theta);
            switch (n * 10 + m)
            {
                case 10: return x;
                case 11: return s;
                case 20: return (3 * x * x - 1) / 2;
                case 21: return Math.Sqrt(3) * x * s;
                case 22: return Math.Sqrt(3) / 2 * s * s;
                case 30: return (5 * x * x * x - 3 * x) / 2;
                case 31: return Math.Sqrt(6) / 4 * s * (5 * x * x - 1);
                case 32: return Math.Sqrt(15) / 2 * x * s * s;
                case 33: return Math.Sqrt(10) / 4 * s * s * s;
                case 40: return (35 * x * x * x * x - 30 * x * x + 3) / 8;
                case 41: return Math.Sqrt(10) / 4 * s * (7 * x * x * x - 3 * x);
                case 42: return Math.Sqrt(5) / 4 * s * s * (7 * x * x - 1);
                case 43: return Math.Sqrt(70) / 4 * x * s * s * s;
                case 44: return Math.Sqrt(35) / 8 * s * s * s * s;
                default: return 0;
            }
        }
    }
}
