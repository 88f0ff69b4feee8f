// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>A tile overlay on a map.</summary>
    public sealed class TileOverlay : Java.Lang.Object
    {
        internal TileOverlay(TileOverlayOptions options)
        {
            TileProvider = options.TileProvider;
            Visible = options.IsVisible;
        }

        internal ITileProvider TileProvider { get; }

        public bool Visible { get; set; }
    }
}
