// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Util;

namespace Android.Views
{
    /// <summary>The phone's one display (portrait, see Android.StandIn.Host for its size).</summary>
    public class Display : Java.Lang.Object
    {
        internal Display()
        {
        }

        public SurfaceOrientation Rotation => SurfaceOrientation.Rotation0;

        public int DisplayId => 0;

        public void GetMetrics(DisplayMetrics outMetrics) => Android.StandIn.Host.FillMetrics(outMetrics);

        public void GetRealMetrics(DisplayMetrics outMetrics) => Android.StandIn.Host.FillMetrics(outMetrics);

        public void GetSize(Android.Graphics.Point outSize)
        {
            outSize.X = Android.StandIn.Host.ScreenWidthPixels;
            outSize.Y = Android.StandIn.Host.ScreenHeightPixels;
        }
    }
}
