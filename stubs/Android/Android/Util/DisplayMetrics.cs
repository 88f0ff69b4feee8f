// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Util
{
    /// <summary>Display size and density.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public const int DensityDefault = 160;

        public float Density { get; set; }

        public DisplayMetricsDensity DensityDpi { get; set; }

        public int HeightPixels { get; set; }

        public int WidthPixels { get; set; }

        public float ScaledDensity { get; set; }

        public float Xdpi { get; set; }

        public float Ydpi { get; set; }

        public void SetTo(DisplayMetrics o)
        {
            Density = o.Density;
            DensityDpi = o.DensityDpi;
            HeightPixels = o.HeightPixels;
            WidthPixels = o.WidthPixels;
            ScaledDensity = o.ScaledDensity;
            Xdpi = o.Xdpi;
            Ydpi = o.Ydpi;
        }
    }
}
