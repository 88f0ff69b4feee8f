// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Text.Style
{
    /// <summary>Keeps the namespace the app imports (nothing of it is used).</summary>
    public static class __NsPlaceholder
    {
    }
}
