// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).

namespace Android.Gms.Maps.Model
{
    /// <summary>A marker on a map. Showing its info window asks the map's info window adapter for the view.</summary>
    public sealed class Marker : Java.Lang.Object
    {
        readonly GoogleMap map;

        internal Marker(GoogleMap map, MarkerOptions options)
        {
            this.map = map;
            Position = options.Position ?? new LatLng(0, 0);
            Title = options.Title;
            Snippet = options.Snippet;
            Icon = options.Icon;
        }

        public LatLng Position { get; set; }

        public string Title { get; set; }

        public string Snippet { get; set; }

        public Java.Lang.Object Tag { get; set; }

        internal BitmapDescriptor Icon { get; }

        public bool IsInfoWindowShown => map.InfoWindowMarker == this;

        internal bool IsRemoved { get; private set; }

        public void ShowInfoWindow()
        {
            if (!IsRemoved)
                map.ShowInfoWindow(this);
        }

        public void HideInfoWindow()
        {
            if (IsInfoWindowShown)
                map.ShowInfoWindow(null);
        }

        public void Remove()
        {
            if (IsRemoved)
                return;
            HideInfoWindow();
            IsRemoved = true;
            map.RemoveMarker(this);
        }
    }
}
