// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.Runtime;

namespace Android.Gms.Maps.Model
{
    /// <summary>Supplies the images of a tile overlay.</summary>
    public interface ITileProvider : IJavaObject
    {
    }
}
