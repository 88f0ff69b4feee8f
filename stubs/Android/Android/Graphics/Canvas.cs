// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>A drawing surface; drawing onto a bitmap goes through SkiaSharp, otherwise it only reports its size.</summary>
    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas canvas;
        readonly int width, height;

        public Canvas()
        {
        }

        public Canvas(Bitmap bitmap)
        {
            canvas = new SKCanvas(bitmap.Pixels);
            width = bitmap.Width;
            height = bitmap.Height;
        }

        public int Width => width;

        public int Height => height;

        static SKPaint ToSk(Paint paint)
        {
            // A null paint becomes an opaque black fill without antialiasing; Android's drawText,
            // drawRect and drawCircle throw NullPointerException on a null paint.
            var p = new SKPaint { IsAntialias = paint?.AntiAlias ?? false, Color = new SKColor((uint)(paint?.Color ?? Color.Black).ToArgb()) };
            if (paint != null)
            {
                p.TextSize = paint.TextSize;
                p.StrokeWidth = paint.StrokeWidth;
                p.Style = paint.StrokeStyle == Paint.Style.Stroke ? SKPaintStyle.Stroke
                    : paint.StrokeStyle == Paint.Style.FillAndStroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill;
            }
            return p;
        }

        public void DrawColor(Color color)
        {
            canvas?.Clear(new SKColor((uint)color.ToArgb()));
        }

        public void DrawRect(RectF rect, Paint paint)
        {
            if (canvas == null)
                return;
            using (var p = ToSk(paint))
                canvas.DrawRect(rect.Left, rect.Top, rect.Width(), rect.Height(), p);
        }

        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint)
        {
            if (canvas == null || rect == null)
                return;
            using (var p = ToSk(paint))
                canvas.DrawRoundRect(new SKRect(rect.Left, rect.Top, rect.Right, rect.Bottom), rx, ry, p);
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            if (canvas == null)
                return;
            using (var p = ToSk(paint))
                canvas.DrawCircle(cx, cy, radius, p);
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            // Null text is skipped silently, where Android throws NullPointerException.
            if (canvas == null || text == null)
                return;
            using (var p = ToSk(paint))
                canvas.DrawText(text, x, y, p);
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            if (canvas == null || bitmap == null)
                return;
            using (var p = ToSk(paint))
                canvas.DrawBitmap(bitmap.Pixels, left, top, p);
        }

        protected override void Dispose(bool disposing)
        {
            canvas?.Dispose();
            base.Dispose(disposing);
        }
    }
}
