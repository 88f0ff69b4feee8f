// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content.Res
{
    /// <summary>Device configuration: font scale, orientation, screen size in dp.</summary>
    public class Configuration : Java.Lang.Object
    {
        public Configuration()
        {
        }

        public Configuration(Configuration o)
        {
            if (o == null)
                return;
            FontScale = o.FontScale;
            Orientation = o.Orientation;
            ScreenWidthDp = o.ScreenWidthDp;
            ScreenHeightDp = o.ScreenHeightDp;
            DensityDpi = o.DensityDpi;
        }

        public float FontScale { get; set; } = 1f;

        public Android.Content.Res.Orientation Orientation { get; set; } = Android.Content.Res.Orientation.Portrait;

        public int ScreenWidthDp { get; set; }

        public int ScreenHeightDp { get; set; }

        public int DensityDpi { get; set; }
    }
}
