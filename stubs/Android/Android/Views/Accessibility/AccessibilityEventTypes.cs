// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.Views.Accessibility
{
    /// <summary>Accessibility event types (the namespace is imported by the app; nothing else of it is used).</summary>
    [Flags]
    public enum AccessibilityEventTypes
    {
        ViewClicked = 1,
        ViewFocused = 8,
    }
}
