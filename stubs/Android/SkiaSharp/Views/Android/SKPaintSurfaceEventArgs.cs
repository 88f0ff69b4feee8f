// Part of the stand-in for the Android platform API: the Android-only part of SkiaSharp.Views (served SkiaSharp has no Android views here).
using System;

namespace SkiaSharp.Views.Android
{
    /// <summary>The surface an SKCanvasView paints on, and its size.</summary>
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }
}
