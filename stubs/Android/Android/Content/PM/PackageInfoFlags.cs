// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Content.PM
{
    /// <summary>What GetPackageInfo should fill in beyond the basics.</summary>
    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        Receivers = 2,
        Services = 4,
        Providers = 8,
        MetaData = 128,
    }
}
