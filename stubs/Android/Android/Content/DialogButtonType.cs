// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Content
{
    /// <summary>Dialog buttons (the 'which' of a button click).</summary>
    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3,
    }
}
