// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>A marker image.</summary>
    public sealed class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(Android.Graphics.Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal Android.Graphics.Bitmap Bitmap { get; }
    }
}
