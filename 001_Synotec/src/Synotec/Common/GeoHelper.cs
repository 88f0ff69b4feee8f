/*
 * Checks that a map tile URL template contains the {z}, {x} and {y} placeholders and is a valid
 * URL once braces are removed.
 */
using Synotec.Common.Utils;

namespace Synotec.Common {
    public static class GeoHelper {
        public const string MAP_TILE_SOURCE_EXAMPLE_URL = "https://tile.openstreetmap.org/{z}/{x}/{y}.png";

        public static bool IsValidMapTileSourceUrl(this string url) {
            if (string.IsNullOrEmpty(url))
                return false;

            //a tile source needs all three placeholders
            if (!url.Contains("{z}") || !url.Contains("{x}") || !url.Contains("{y}"))
                return false;

            // The braces are dropped so that the template text can be validated as an ordinary
            // URL.
            return SharedUtils.IsValidUrl(url.Replace("{", "").Replace("}", ""));
        }
    }
}
