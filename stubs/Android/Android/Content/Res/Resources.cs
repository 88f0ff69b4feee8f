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
            {
                defPackage = defType.Substring(0, colon);
                defType = defType.Substring(colon + 1);
            }
            if (string.IsNullOrEmpty(defType))
                return 0;
            var kind = char.ToUpperInvariant(defType[0]) + defType.Substring(1);
            if (defPackage == "android")
                return kind == "Id" ? FrameworkViewId(name) : 0;
            return AppResources.GetId(kind, name);
        }

        /// <summary>A framework view id by its resource name ("content", "text1"... and the time picker's internal "minute"), or 0.</summary>
        static int FrameworkViewId(string name)
        {
            if (name == "minute")
                return Android.Widget.TimePicker.MinuteId;
            var field = typeof(Android.Resource.Id).GetField(char.ToUpperInvariant(name[0]) + name.Substring(1));
            return field == null ? 0 : (int)field.GetValue(null);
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
