// Part of the stand-in for the Android platform API: AndroidX Browser (no registry serves its .NET bindings here).

namespace AndroidX.Browser.CustomTabs
{
    /// <summary>A session with the browser that shows custom tabs.</summary>
    public sealed class CustomTabsSession : Java.Lang.Object
    {
        internal CustomTabsSession()
        {
        }
    }
}
