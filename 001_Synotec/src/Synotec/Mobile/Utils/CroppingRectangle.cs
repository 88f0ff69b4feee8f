using SkiaSharp;

namespace Synotec.Mobile.Utils
{
    /// <summary>
    /// The crop frame over a photo, in bitmap pixels, with the paints used to draw its edges and
    /// its corner marks.
    /// </summary>
    public class CroppingRectangle
    {
        public static readonly SKPaint EdgeStroke = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = 2,
            IsAntialias = true
        };

        public static readonly SKPaint CornerStroke = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = 8,
            StrokeCap = SKStrokeCap.Square,
            IsAntialias = true
        };

        public SKRect Rect { get; set; }
    }
}
