// Part of the stand-in for the Android platform API: Google Play services (no registry serves its .NET bindings here).
using Android.StandIn;

namespace Android.Gms.Maps
{
    /// <summary>A fragment holding a map. The map has the phone screen's size; GetMapAsync hands it over on the main thread.</summary>
    public class MapFragment : Android.App.Fragment
    {
        GoogleMapOptions options = new GoogleMapOptions();
        GoogleMap map;

        public MapFragment()
        {
        }

        public static MapFragment NewInstance(GoogleMapOptions options)
        {
            return new MapFragment { options = options ?? new GoogleMapOptions() };
        }

        public void GetMapAsync(IOnMapReadyCallback callback)
        {
            if (callback == null)
                return;
            MainThread.Post(() =>
            {
                if (map == null)
                {
                    var metrics = (Activity ?? Android.App.Application.Context)?.Resources?.DisplayMetrics;
                    map = new GoogleMap(options, metrics?.WidthPixels ?? Host.ScreenWidthPixels, metrics?.HeightPixels ?? Host.ScreenHeightPixels, metrics?.Density ?? Host.Density);
                }
                map.Activity = Activity;
                GoogleMap.Current = map;
                callback.OnMapReady(map);
            });
        }
    }
}
