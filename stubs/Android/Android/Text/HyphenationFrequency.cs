// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>How often to hyphenate.</summary>
    public enum HyphenationFrequency
    {
        None = 0,
        Normal = 1,
        Full = 2,
    }
}
