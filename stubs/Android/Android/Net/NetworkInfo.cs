// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Net
{
    /// <summary>The state of a network.</summary>
    public class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(bool connected)
        {
            IsConnected = connected;
        }

        public bool IsConnected { get; }
    }
}
