// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Hardware
{
    /// <summary>How often a listener wants sensor events.</summary>
    public enum SensorDelay
    {
        Fastest = 0,
        Game = 1,
        Ui = 2,
        Normal = 3,
    }
}
