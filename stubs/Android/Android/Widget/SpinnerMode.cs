// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Widget
{
    /// <summary>How a spinner shows its choices.</summary>
    public enum SpinnerMode
    {
        Dialog = 0,
        Dropdown = 1,
    }
}
