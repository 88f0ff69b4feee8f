// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Graphics;

namespace Android.Graphics.Drawables
{
    /// <summary>A drawable showing a bitmap.</summary>
    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public override int IntrinsicWidth => Bitmap == null || Bitmap.IsRecycled ? -1 : Bitmap.Width;

        public override int IntrinsicHeight => Bitmap == null || Bitmap.IsRecycled ? -1 : Bitmap.Height;

        public override void Draw(Canvas canvas)
        {
            if (Bitmap != null)
                canvas?.DrawBitmap(Bitmap, Bounds.Left, Bounds.Top, null);
        }

        public override int Opacity => -3;

        public override void SetAlpha(int alpha)
        {
        }

        public override void SetColorFilter(ColorFilter colorFilter)
        {
        }
    }
}
