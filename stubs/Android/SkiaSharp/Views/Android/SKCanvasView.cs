// Part of the stand-in for the Android platform API: the Android-only part of SkiaSharp.Views (served SkiaSharp has no Android views here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace SkiaSharp.Views.Android
{
    /// <summary>
    /// A view whose content is painted with SkiaSharp: drawing it makes a surface of the view's size, raises
    /// PaintSurface (OnPaintSurface) on it and copies the result onto the Android canvas.
    /// </summary>
    public class SKCanvasView : global::Android.Views.View
    {
        public SKCanvasView(Context context) : base(context)
        {
        }

        public SKCanvasView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected SKCanvasView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        /// <summary>Pixel size of the last painted surface.</summary>
        public SKSize CanvasSize { get; private set; }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            PaintSurface?.Invoke(this, e);
        }

        protected override void OnDraw(global::Android.Graphics.Canvas canvas)
        {
            base.OnDraw(canvas);
            if (Width <= 0 || Height <= 0)
                return;
            var info = new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul);
            var pixels = new SKBitmap(info);
            using (var surface = SKSurface.Create(info, pixels.GetPixels(), pixels.RowBytes))
            {
                CanvasSize = new SKSize(info.Width, info.Height);
                OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
            }
            using (var bitmap = new global::Android.Graphics.Bitmap(pixels))
                canvas.DrawBitmap(bitmap, 0, 0, null);
        }
    }
}
