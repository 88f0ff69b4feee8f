// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.App
{
    /// <summary>How much a notification channel interrupts the user.</summary>
    public enum NotificationImportance
    {
        Unspecified = -1000,
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
        Max = 5,
    }
}
