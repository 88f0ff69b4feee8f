// Part of the stand-in for the Android platform API: the PhotoView binding (a zoomable ImageView),
// which no registry here serves. Pinch and double-tap zoom need a touch screen; here it shows its
// image as an ImageView does.
using Android.Content;
using Android.Widget;

namespace ImageViews.Photo
{
    /// <summary>An ImageView the user can zoom.</summary>
    public class PhotoView : ImageView
    {
        public PhotoView(Context context) : base(context)
        {
        }
    }
}
