// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps
{
    /// <summary>Which of the map's own controls show.</summary>
    public sealed class UiSettings : Java.Lang.Object
    {
        internal UiSettings()
        {
        }

        public bool CompassEnabled { get; set; } = true;

        public bool ZoomControlsEnabled { get; set; }
    }
}
