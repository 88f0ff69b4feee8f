// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>What a new tile overlay draws from.</summary>
    public sealed class TileOverlayOptions : Java.Lang.Object
    {
        public TileOverlayOptions()
        {
        }

        internal ITileProvider TileProvider { get; private set; }

        internal bool IsVisible { get; private set; } = true;

        public TileOverlayOptions InvokeTileProvider(ITileProvider tileProvider)
        {
            TileProvider = tileProvider;
            return this;
        }

        public TileOverlayOptions Visible(bool visible)
        {
            IsVisible = visible;
            return this;
        }
    }
}
