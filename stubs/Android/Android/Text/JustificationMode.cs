// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text
{
    /// <summary>Text justification.</summary>
    public enum JustificationMode
    {
        None = 0,
        InterWord = 1,
    }
}
