// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Net
{
    /// <summary>Network connectivity. The machine's own network (the loopback one the local server listens on, at least) is always up.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        internal ConnectivityManager()
        {
        }

        public NetworkInfo ActiveNetworkInfo => new NetworkInfo(true);
    }
}
