// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content.PM
{
    /// <summary>Facts about an installed package.</summary>
    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }

        public string VersionName { get; set; }
    }
}
