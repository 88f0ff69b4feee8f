using System;
using System.IO;
using Android.Content;
using Android.Views;
using SkiaSharp;
using SkiaSharp.Views.Android;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;

namespace SyneLix.UI;

/// <summary>
/// Crops a picture: the picture fitted into the view with a crop frame over it whose corners
/// are dragged. SaveCropImage writes the framed part and reports through CropSaveCompleted.
/// </summary>
public class SKDrawView : SKCanvasView
{
    /// <summary>
    /// A touch within this many view pixels of a corner drags that corner.
    /// </summary>
    private const float CornerTouchRadius = 60f;
    /// <summary>
    /// The frame is never made smaller than this many picture pixels on a side.
    /// </summary>
    private const float MinCropSize = 20f;

    private SKBitmap _picture;
    private readonly CroppingRectangle _crop = new CroppingRectangle();
    private SKMatrix _canvasToPicture = SKMatrix.Identity;
    private TouchPoint? _dragging;

    public event EventHandler<MethodResult> CropSaveCompleted;

    public SKDrawView(Context context) : base(context)
    {
        Touch += HandleTouch;
    }

    public void SetImage(string path)
    {
        _picture?.Dispose();
        _picture = path.HasValue() && File.Exists(path) ? SKBitmap.Decode(path) : null;
        ResetCropArea();
    }

    /// <summary>
    /// The frame goes back round the whole picture.
    /// </summary>
    public void ResetCropArea()
    {
        _crop.Rect = _picture == null ? SKRect.Empty : new SKRect(0, 0, _picture.Width, _picture.Height);
        Invalidate();
    }

    public void SaveCropImage(string toPath)
    {
        MethodResult result;
        try
        {
            result = _picture == null
                ? MethodResult.Fail("There is no picture to crop.")
                : SKHelper.SaveCropImage(_crop, _picture, toPath);
        }
        catch (Exception e)
        {
            result = MethodResult.Fail(e.Message);
        }
        CropSaveCompleted?.Invoke(this, result);
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        if (_picture == null)
            return;
        _canvasToPicture = SKHelper.PaintCropRectangle(e.Info, e.Surface.Canvas, _picture, _crop);
    }

    /// <summary>
    /// Touch-down near a corner picks it up, moves drag it; the opposite corner stays put.
    /// </summary>
    private void HandleTouch(object sender, TouchEventArgs e)
    {
        if (_picture == null || e.Event == null)
            return;
        var point = CanvasToPicture(new SKPoint(e.Event.GetX(), e.Event.GetY()));
        switch (e.Event.Action)
        {
            case MotionEventActions.Down:
                _dragging = NearestCorner(point);
                break;
            case MotionEventActions.Move:
            case MotionEventActions.Up:
                if (_dragging != null)
                    MoveCorner(_dragging.Value, point);
                if (e.Event.Action == MotionEventActions.Up)
                    _dragging = null;
                break;
            case MotionEventActions.Cancel:
                _dragging = null;
                break;
        }
        Invalidate();
    }

    private SKPoint CanvasToPicture(SKPoint point)
    {
        // Before the first paint the view shows the picture fitted to its size.
        if (_canvasToPicture.IsIdentity && Width > 0 && Height > 0)
        {
            var scale = Math.Min((float)Width / _picture.Width, (float)Height / _picture.Height);
            var offsetX = (Width - scale * _picture.Width) / 2f;
            var offsetY = (Height - scale * _picture.Height) / 2f;
            SKMatrix.CreateScaleTranslation(scale, scale, offsetX, offsetY).TryInvert(out _canvasToPicture);
        }
        return _canvasToPicture.MapPoint(point);
    }

    /// <summary>
    /// Corners are numbered from the top left, clockwise.
    /// </summary>
    private TouchPoint? NearestCorner(SKPoint point)
    {
        var rect = _crop.Rect;
        var corners = new[] { new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Top), new SKPoint(rect.Right, rect.Bottom), new SKPoint(rect.Left, rect.Bottom) };
        var radius = _canvasToPicture.MapVector(new SKPoint(CornerTouchRadius, 0)).Length;
        TouchPoint? nearest = null;
        var best = float.MaxValue;
        for (var i = 0; i < corners.Length; i++)
        {
            var distance = SKPoint.Distance(point, corners[i]);
            if (distance <= radius && distance < best)
            {
                best = distance;
                nearest = new TouchPoint { CornerIndex = i, Offset = corners[i] - point };
            }
        }
        return nearest;
    }

    private void MoveCorner(TouchPoint corner, SKPoint point)
    {
        var target = point + corner.Offset;
        var x = Math.Clamp(target.X, 0, _picture.Width);
        var y = Math.Clamp(target.Y, 0, _picture.Height);
        var rect = _crop.Rect;
        switch (corner.CornerIndex)
        {
            case 0:
                rect.Left = Math.Min(x, rect.Right - MinCropSize);
                rect.Top = Math.Min(y, rect.Bottom - MinCropSize);
                break;
            case 1:
                rect.Right = Math.Max(x, rect.Left + MinCropSize);
                rect.Top = Math.Min(y, rect.Bottom - MinCropSize);
                break;
            case 2:
                rect.Right = Math.Max(x, rect.Left + MinCropSize);
                rect.Bottom = Math.Max(y, rect.Top + MinCropSize);
                break;
            default:
                rect.Left = Math.Min(x, rect.Right - MinCropSize);
                rect.Bottom = Math.Max(y, rect.Top + MinCropSize);
                break;
        }
        _crop.Rect = rect;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Touch -= HandleTouch;
            _picture?.Dispose();
            _picture = null;
        }
        base.Dispose(disposing);
    }
}
