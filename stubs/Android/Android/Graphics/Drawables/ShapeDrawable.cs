// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;
using Android.Graphics.Drawables.Shapes;

namespace Android.Graphics.Drawables
{
    /// <summary>Draws a shape with a paint.</summary>
    public class ShapeDrawable : Drawable
    {
        public ShapeDrawable()
        {
        }

        public ShapeDrawable(Shape shape)
        {
            Shape = shape;
        }

        public Shape Shape { get; set; }

        public Paint Paint { get; } = new Paint();

        public int IntrinsicWidthValue { get; set; } = -1;

        public int IntrinsicHeightValue { get; set; } = -1;

        public void SetIntrinsicWidth(int width) => IntrinsicWidthValue = width;

        public void SetIntrinsicHeight(int height) => IntrinsicHeightValue = height;

        public override int IntrinsicWidth => IntrinsicWidthValue;

        public override int IntrinsicHeight => IntrinsicHeightValue;

        public override void Draw(Canvas canvas)
        {
            if (Shape == null)
                return;
            // Unlike Android, which first moves the canvas to the bounds' left and top, this draws
            // the shape at the canvas origin.
            Shape.Resize(Bounds.Width(), Bounds.Height());
            Shape.Draw(canvas, Paint);
        }

        public override int Opacity => -3;

        public override void SetAlpha(int alpha) => Paint.Alpha = alpha;

        public override void SetColorFilter(ColorFilter colorFilter)
        {
        }
    }
}
