// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;

namespace Android.App
{
    /// <summary>Pending intent flags.</summary>
    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 1073741824,
        NoCreate = 536870912,
        CancelCurrent = 268435456,
        UpdateCurrent = 134217728,
        Immutable = 67108864,
        Mutable = 33554432,
    }
}
