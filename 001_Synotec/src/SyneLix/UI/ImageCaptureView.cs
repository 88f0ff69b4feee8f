using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace SyneLix.UI;

/// <summary>
/// The in-app camera: the camera preview filling the view, with an overlay picture over it.
/// </summary>
public class ImageCaptureView : FrameLayout
{
    public ImageCapture CapturePreview { get; private set; }

    public ImageView OverlayImage { get; private set; }

    public ImageCaptureView(Context context) : base(context)
    {
        CapturePreview = new ImageCapture((Activity)context);
        OverlayImage = new ImageView(context);
        OverlayImage.SetScaleType(ImageView.ScaleType.FitCenter);
        AddView(CapturePreview, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        AddView(OverlayImage, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
    }

    /// <summary>
    /// Disposing the preview shuts the camera down.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && CapturePreview != null)
        {
            CapturePreview.Dispose();
            CapturePreview = null;
            OverlayImage?.Dispose();
            OverlayImage = null;
        }
        base.Dispose(disposing);
    }
}
