// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    /// <summary>A drawable of one colour.</summary>
    public class ColorDrawable : Drawable
    {
        public ColorDrawable()
        {
        }

        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override void Draw(Canvas canvas)
        {
            canvas?.DrawColor(Color);
        }

        public override int Opacity => Color.A == 255 ? -1 : Color.A == 0 ? -2 : -3;

        public override void SetAlpha(int alpha)
        {
            Color = new Color(Color.R, Color.G, Color.B, (byte)alpha);
        }

        public override void SetColorFilter(ColorFilter colorFilter)
        {
        }
    }
}
