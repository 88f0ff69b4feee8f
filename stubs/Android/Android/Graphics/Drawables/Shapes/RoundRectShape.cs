// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables.Shapes
{
    /// <summary>A rounded rectangle (outer radii, optional inset and inner radii).</summary>
    public class RoundRectShape : Shape
    {
        public RoundRectShape(float[] outerRadii, RectF inset, float[] innerRadii)
        {
            OuterRadii = outerRadii;
            Inset = inset;
            InnerRadii = innerRadii;
        }

        public float[] OuterRadii { get; }

        public RectF Inset { get; }

        public float[] InnerRadii { get; }

        public override void Draw(Canvas canvas, Paint paint)
        {
            float r = OuterRadii != null && OuterRadii.Length > 0 ? OuterRadii[0] : 0;
            canvas?.DrawRoundRect(new RectF(0, 0, Width, Height), r, r, paint);
        }
    }
}
