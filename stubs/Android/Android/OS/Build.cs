// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>Facts about the (stand-in) device build.</summary>
    public class Build : Java.Lang.Object
    {
        public static string Manufacturer => "Synotec";

        public static string Brand => "synotec";

        public static string Model => "Stand-in Phone";

        public static string Device => "standin";

        public static string Product => "standin";

        public static string Serial => "unknown";

        /// <summary>The Android version: a fixed modern one.</summary>
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;

            public static string Release => "14";
        }
    }
}
