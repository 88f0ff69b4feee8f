// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>What a new marker looks like and where it sits.</summary>
    public sealed class MarkerOptions : Java.Lang.Object
    {
        public MarkerOptions()
        {
        }

        internal LatLng Position { get; private set; }

        internal string Title { get; private set; }

        internal string Snippet { get; private set; }

        internal BitmapDescriptor Icon { get; private set; }

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public MarkerOptions SetSnippet(string snippet)
        {
            Snippet = snippet;
            return this;
        }

        public MarkerOptions SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }
    }
}
