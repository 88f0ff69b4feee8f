// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>A tile provider that names each tile's image by URL (the map asks for URLs only when it draws tiles).</summary>
    public abstract class UrlTileProvider : Java.Lang.Object, ITileProvider
    {
        protected UrlTileProvider(int width, int height)
        {
            Width = width;
            Height = height;
        }

        internal int Width { get; }

        internal int Height { get; }

        public abstract Java.Net.URL GetTileUrl(int x, int y, int zoom);
    }
}
