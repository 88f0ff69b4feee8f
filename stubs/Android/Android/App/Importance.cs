// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.App
{
    /// <summary>Process importance.</summary>
    public enum Importance
    {
        Foreground = 100,
        ForegroundService = 125,
        Visible = 200,
        Perceptible = 230,
        Service = 300,
        TopSleeping = 325,
        CantSaveState = 350,
        Cached = 400,
        Gone = 1000,
    }
}
