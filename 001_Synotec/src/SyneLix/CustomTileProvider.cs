/*
 * Serves 256x256 map tiles from a URL template that is held in a static field shared by every
 * instance. A template ending in {z}/{x}/{y}.png becomes 3/4/2.png for z=3, x=4, y=2.
 */
using Android.Gms.Maps.Model;
using Android.Graphics;
using Java.Net;
using System;
using System.Xml.Serialization;

namespace SyneLix {
    public class CustomTileProvider : UrlTileProvider {
        public static string MapTileUrl;

        public CustomTileProvider()
            : base(256, 256) {
        }

        public static void SetCustomTilesUrl(string url) {
            MapTileUrl = url;
        }

        public override URL GetTileUrl(int x, int y, int z) {
            return new URL(MapTileUrl.Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString()));
        }
    }
}
