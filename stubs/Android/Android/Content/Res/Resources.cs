// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.StandIn;
using Android.Util;

namespace Android.Content.Res
{
    /// <summary>The app's resources: display metrics of the stand-in phone, its configuration, and the app's resource ids.</summary>
    public class Resources : Java.Lang.Object
    {
        /// <summary>The system resources (display metrics, default configuration).</summary>
        public static Resources System { get; } = new Resources(null);

        internal Resources(Configuration configuration)
        {
            Configuration = configuration ?? new Configuration
            {
                FontScale = 1f,
                ScreenWidthDp = (int)(Host.ScreenWidthPixels / Host.Density),
                ScreenHeightDp = (int)(Host.ScreenHeightPixels / Host.Density),
                DensityDpi = Host.DensityDpi,
            };
        }

        public Configuration Configuration { get; }

        public DisplayMetrics DisplayMetrics
        {
            get
            {
                var m = new DisplayMetrics();
                Host.FillMetrics(m);
                m.ScaledDensity = m.Density * Configuration.FontScale;
                return m;
            }
        }

        /// <summary>The id of a resource named NAME of type DEFTYPE ("id", "drawable", "layout"...) in the app's Resource class, or 0.</summary>
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (string.IsNullOrEmpty(name))
                return 0;
            var slash = name.IndexOf('/');
            if (slash >= 0)
            {
                defType = name.Substring(0, slash).TrimStart('@');
                name = name.Substring(slash + 1);
            }
            var colon = (defType ?? "").IndexOf(':');
            if (colon >= 0)
                defType = defType.Substring(colon + 1);
            if (string.IsNullOrEmpty(defType))
                return 0;
            var kind = char.ToUpperInvariant(defType[0]) + defType.Substring(1);
            return AppResources.GetId(kind, name);
        }

        public Android.Graphics.Drawables.Drawable GetDrawable(int id, Theme theme)
        {
            return new Android.Graphics.Drawables.BitmapDrawable(this, Android.Graphics.BitmapFactory.DecodeResource(this, id));
        }

        /// <summary>No resource with that id.</summary>
        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException()
            {
            }

            public NotFoundException(string message) : base(message)
            {
            }
        }

        /// <summary>A resource theme (no attributes resolve here).</summary>
        public sealed class Theme : Java.Lang.Object
        {
        }
    }
}
