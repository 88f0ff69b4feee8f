// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Text.Util
{
    /// <summary>Which kinds of links to detect in text.</summary>
    [Flags]
    public enum MatchOptions
    {
        None = 0,
        WebUrls = 1,
        EmailAddresses = 2,
        PhoneNumbers = 4,
        MapAddresses = 8,
        All = 15,
    }
}
