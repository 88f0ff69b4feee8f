// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Common.Apis
{
    /// <summary>A Google Play services API that a GoogleApiClient can be built for.</summary>
    public class Api : Java.Lang.Object
    {
        internal Api()
        {
        }
    }
}
