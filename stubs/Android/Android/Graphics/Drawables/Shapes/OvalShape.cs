// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables.Shapes
{
    /// <summary>An oval.</summary>
    public class OvalShape : Shape
    {
        public override void Draw(Canvas canvas, Paint paint)
        {
            canvas?.DrawCircle(Width / 2, Height / 2, System.Math.Min(Width, Height) / 2, paint);
        }
    }
}
