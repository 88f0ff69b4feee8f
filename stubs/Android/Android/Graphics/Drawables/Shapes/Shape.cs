// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables.Shapes
{
    /// <summary>A geometric shape for a ShapeDrawable.</summary>
    public abstract class Shape : Java.Lang.Object
    {
        public float Width { get; private set; }

        public float Height { get; private set; }

        public void Resize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public abstract void Draw(Canvas canvas, Paint paint);
    }
}
