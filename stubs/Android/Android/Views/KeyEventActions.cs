// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Views
{
    /// <summary>Key actions.</summary>
    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
        Multiple = 2,
    }
}
