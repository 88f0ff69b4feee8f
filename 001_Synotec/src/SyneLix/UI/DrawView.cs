using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using SkiaSharp;
using SkiaSharp.Views.Android;
using SyneLix.Utils;
using Synotec.Common.Utils;
using Color = Android.Graphics.Color;

namespace SyneLix.UI;

/// <summary>
/// A drawing surface for signatures and sketches: finger strokes in the stroke colour over a
/// background picture, plus picture and text annotations that are placed, moved (or stretched)
/// and then committed. SaveImage writes the drawing at the background picture's resolution.
/// </summary>
public class DrawView : SKCanvasView
{
    private const float StrokeWidthDp = 3f;
    private const float AnnotationSizeDp = 64f;
    private const float AnnotationTextSizeDp = 18f;

    private static readonly string[] Palette = { "#000000", "#FFFFFF", "#FF0000", "#00A000", "#0000FF", "#FFFF00" };

    // Strokes and annotations are kept in view pixels.
    private readonly List<(uint Color, List<SKPoint> Points)> _strokes = new();
    private readonly List<(SKBitmap Image, string Text, SKRect Rect, uint Color)> _annotations = new();
    private (SKBitmap Image, string Text, SKRect Rect, uint Color)? _pending;
    private List<SKPoint> _currentStroke;
    private SKPoint _touchStart;
    private SKRect _pendingStart;
    private SKBitmap _background;
    private Color _backgroundColor = Color.White;
    private Color _strokeColor;

    public event EventHandler<ColorChangedEventArgs> StrokeColorChanged;
    public event EventHandler DrawUpdate;

    /// <summary>
    /// True once something was drawn or committed since the canvas was last cleared.
    /// </summary>
    public bool DrawOccurred { get; private set; }

    /// <summary>
    /// While set, dragging a placed annotation stretches it from the touch-down point instead of
    /// moving it.
    /// </summary>
    public bool InStretchMode { get; set; }

    public DrawView(Context context, string bgPath, string strokeColor = null) : base(context)
    {
        _strokeColor = strokeColor.HasValue() ? strokeColor.ToColor() : Color.Black;
        UpdateImage(bgPath);
    }

    public override void SetBackgroundColor(Color color)
    {
        _backgroundColor = color;
        base.SetBackgroundColor(color);
        Invalidate();
    }

    /// <summary>
    /// Shows the picture as the background; strokes stay.
    /// </summary>
    public void UpdateImage(string path)
    {
        _background?.Dispose();
        _background = path.HasValue() && File.Exists(path) ? SKBitmap.Decode(path) : null;
        Invalidate();
    }

    public bool OnTouch(View v, MotionEvent e)
    {
        if (!Enabled || e == null)
            return false;
        var point = new SKPoint(e.GetX(), e.GetY());
        switch (e.Action)
        {
            case MotionEventActions.Down:
                _touchStart = point;
                if (_pending != null)
                    _pendingStart = _pending.Value.Rect;
                else
                    _strokes.Add((ToSkColor(_strokeColor), _currentStroke = new List<SKPoint> { point }));
                break;
            case MotionEventActions.Move:
                if (_pending != null)
                    MovePending(point);
                else
                    _currentStroke?.Add(point);
                break;
            case MotionEventActions.Up:
            case MotionEventActions.Cancel:
                if (_pending != null)
                {
                    MovePending(point);
                }
                else if (_currentStroke != null)
                {
                    _currentStroke.Add(point);
                    _currentStroke = null;
                    DrawOccurred = true;
                    DrawUpdate?.Invoke(this, EventArgs.Empty);
                }
                break;
        }
        Invalidate();
        return true;
    }

    private void MovePending(SKPoint point)
    {
        var pending = _pending.Value;
        pending.Rect = InStretchMode
            ? new SKRect(Math.Min(_touchStart.X, point.X), Math.Min(_touchStart.Y, point.Y), Math.Max(_touchStart.X, point.X), Math.Max(_touchStart.Y, point.Y))
            : SKRect.Create(_pendingStart.Left + point.X - _touchStart.X, _pendingStart.Top + point.Y - _touchStart.Y, _pendingStart.Width, _pendingStart.Height);
        _pending = pending;
    }

    /// <summary>
    /// Clears the strokes and annotations, and the background picture with clearBg.
    /// </summary>
    public void ClearCanvas(bool clearBg)
    {
        _strokes.Clear();
        _annotations.Clear();
        _pending = null;
        _currentStroke = null;
        if (clearBg)
            UpdateImage(null);
        DrawOccurred = false;
        Invalidate();
    }

    /// <summary>
    /// Offers the stroke colours under the title, the current one first; the choice becomes the
    /// stroke colour.
    /// </summary>
    public void PickColor(string title, Color selectedColor)
    {
        var selected = $"#{selectedColor.R:X2}{selectedColor.G:X2}{selectedColor.B:X2}";
        var colors = new[] { selected }.Concat(Palette.Where(c => !c.FastEqualsIgnoreCase(selected))).ToArray();
        new AlertDialog.Builder(Context)
            .SetTitle(title)
            .SetItems(colors, (s, e) =>
            {
                _strokeColor = colors[e.Which].ToColor();
                StrokeColorChanged?.Invoke(this, new ColorChangedEventArgs(_strokeColor));
            })
            .Show();
    }

    /// <summary>
    /// Places a picture in the middle of the view, to be moved and then committed or removed.
    /// </summary>
    public void AddAnnotation(Drawable image, string name)
    {
        var bitmap = (image as BitmapDrawable)?.Bitmap;
        if (bitmap == null)
            return;
        SKBitmap picture;
        using (var stream = new MemoryStream())
        {
            bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
            picture = SKBitmap.Decode(stream.ToArray());
        }
        var size = AnnotationSizeDp.Dps();
        _pending = (picture, null, Centered(size, size * picture.Height / Math.Max(1, picture.Width)), ToSkColor(_strokeColor));
        Invalidate();
    }

    /// <summary>
    /// Places a text in the stroke colour in the middle of the view.
    /// </summary>
    public void AddAnnotationText(string text)
    {
        if (!text.HasValue())
            return;
        using var paint = TextPaint(ToSkColor(_strokeColor));
        var width = paint.MeasureText(text);
        _pending = (null, text, Centered(width, paint.TextSize), ToSkColor(_strokeColor));
        Invalidate();
    }

    public void CommitAnnotation()
    {
        if (_pending == null)
            return;
        _annotations.Add(_pending.Value);
        _pending = null;
        DrawOccurred = true;
        Invalidate();
        DrawUpdate?.Invoke(this, EventArgs.Empty);
    }

    public void RemoveAnnotation()
    {
        _pending?.Image?.Dispose();
        _pending = null;
        Invalidate();
    }

    /// <summary>
    /// Writes the drawing to toPath, over fromPath's picture when given, else over the
    /// background: at the picture's size, or the view's without one, made no longer than
    /// resizeTo on its longer side. A ".png" path is written as PNG, any other as JPEG.
    /// </summary>
    public void SaveImage(string toPath, string fromPath = null, int? resizeTo = null)
    {
        if (!toPath.HasValue())
            return;
        var background = fromPath.HasValue() && File.Exists(fromPath) ? SKBitmap.Decode(fromPath) : _background;
        try
        {
            var view = ViewSize(background);
            var width = background?.Width ?? (int)view.Width;
            var height = background?.Height ?? (int)view.Height;
            var scale = 1f;
            if (resizeTo > 0 && Math.Max(width, height) > resizeTo.Value)
                scale = (float)resizeTo.Value / Math.Max(width, height);
            var info = new SKImageInfo(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
            using var bitmap = new SKBitmap(info);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(ToSkColor(_backgroundColor.A == 0 ? Color.White : _backgroundColor));
                canvas.Scale(scale);
                if (background != null)
                {
                    canvas.DrawBitmap(background, 0, 0);
                    // View pixels map onto the picture as it was fitted into the view.
                    var fit = FitScale(background, view);
                    canvas.Scale(1 / fit.Scale);
                    canvas.Translate(-fit.OffsetX, -fit.OffsetY);
                }
                DrawContent(canvas);
            }
            var format = Path.GetExtension(toPath).FastEqualsIgnoreCase(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
            using var data = bitmap.Encode(format, 90);
            Directory.CreateDirectory(Path.GetDirectoryName(toPath));
            File.WriteAllBytes(toPath, data.ToArray());
        }
        finally
        {
            if (background != _background)
                background?.Dispose();
        }
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        var canvas = e.Surface.Canvas;
        canvas.Clear(ToSkColor(_backgroundColor));
        if (_background != null)
        {
            var fit = FitScale(_background, new SKSize(e.Info.Width, e.Info.Height));
            canvas.DrawBitmap(_background, SKRect.Create(fit.OffsetX, fit.OffsetY, _background.Width * fit.Scale, _background.Height * fit.Scale));
        }
        DrawContent(canvas);
        if (_pending != null)
            DrawAnnotation(canvas, _pending.Value);
    }

    private void DrawContent(SKCanvas canvas)
    {
        foreach (var (color, points) in _strokes)
        {
            using var paint = new SKPaint { Color = new SKColor(color), Style = SKPaintStyle.Stroke, StrokeWidth = StrokeWidthDp.Dps(), StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            if (points.Count == 1)
            {
                canvas.DrawPoint(points[0], paint);
                continue;
            }
            using var path = new SKPath();
            path.MoveTo(points[0]);
            foreach (var p in points.Skip(1))
                path.LineTo(p);
            canvas.DrawPath(path, paint);
        }
        foreach (var annotation in _annotations)
            DrawAnnotation(canvas, annotation);
    }

    private void DrawAnnotation(SKCanvas canvas, (SKBitmap Image, string Text, SKRect Rect, uint Color) annotation)
    {
        if (annotation.Image != null)
        {
            canvas.DrawBitmap(annotation.Image, annotation.Rect);
            return;
        }
        using var paint = TextPaint(annotation.Color);
        // Stretching a text scales it to the placed height.
        paint.TextSize = Math.Max(1, annotation.Rect.Height);
        canvas.DrawText(annotation.Text, annotation.Rect.Left, annotation.Rect.Bottom, paint);
    }

    private static SKPaint TextPaint(uint color) => new SKPaint { Color = new SKColor(color), TextSize = AnnotationTextSizeDp.Dps(), IsAntialias = true };

    private SKRect Centered(float width, float height)
    {
        var view = ViewSize(_background);
        return SKRect.Create((view.Width - width) / 2, (view.Height - height) / 2, width, height);
    }

    /// <summary>
    /// The view's size in pixels; before it is laid out, the picture's size (or 400 by 300).
    /// </summary>
    private SKSize ViewSize(SKBitmap background)
    {
        if (Width > 0 && Height > 0)
            return new SKSize(Width, Height);
        return background != null ? new SKSize(background.Width, background.Height) : new SKSize(400, 300);
    }

    /// <summary>
    /// How a picture fits whole and centred into a size, e.g. 4000x3000 into 1000x2000 is scale
    /// 0.25 with 625 above and below.
    /// </summary>
    private static (float Scale, float OffsetX, float OffsetY) FitScale(SKBitmap picture, SKSize into)
    {
        var scale = Math.Min(into.Width / picture.Width, into.Height / picture.Height);
        return (scale, (into.Width - picture.Width * scale) / 2, (into.Height - picture.Height * scale) / 2);
    }

    private static uint ToSkColor(Color color) => (uint)color.ToArgb();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _background?.Dispose();
            _background = null;
            foreach (var annotation in _annotations)
                annotation.Image?.Dispose();
            _annotations.Clear();
            _pending?.Image?.Dispose();
            _pending = null;
        }
        base.Dispose(disposing);
    }
}
