// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>Power state. The machine here has no battery, so no app's background work is held back.</summary>
    public sealed class PowerManager : Java.Lang.Object
    {
        internal PowerManager()
        {
        }

        public bool IsIgnoringBatteryOptimizations(string packageName) => true;
    }
}
