// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Line-breaking strategies.</summary>
    public enum BreakStrategy
    {
        Simple = 0,
        HighQuality = 1,
        Balanced = 2,
    }
}
