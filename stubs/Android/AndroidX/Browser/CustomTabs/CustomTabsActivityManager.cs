// Part of the stand-in for the Android platform API: AndroidX Browser (no registry serves its .NET bindings here).
using Android.App;

namespace AndroidX.Browser.CustomTabs
{
    /// <summary>The Xamarin helper that binds an activity to the custom tabs service; its session is ready at once.</summary>
    public class CustomTabsActivityManager : Java.Lang.Object
    {
        public CustomTabsActivityManager(Activity parentActivity)
        {
        }

        public CustomTabsSession Session { get; } = new CustomTabsSession();
    }
}
