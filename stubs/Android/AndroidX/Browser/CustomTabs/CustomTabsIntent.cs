// Part of the stand-in for the Android platform API: AndroidX Browser (no registry serves its .NET bindings here).
using Android.Content;

namespace AndroidX.Browser.CustomTabs
{
    /// <summary>
    /// Opens a URL in a browser tab: a VIEW intent for the URL, started like any intent for another app (the host
    /// sees it among the outside requests).
    /// </summary>
    public sealed class CustomTabsIntent : Java.Lang.Object
    {
        CustomTabsIntent(Intent intent)
        {
            Intent = intent;
        }

        public Intent Intent { get; }

        public void LaunchUrl(Context context, Android.Net.Uri url)
        {
            Intent.SetData(url);
            context.StartActivity(Intent);
        }

        /// <summary>Builds a CustomTabsIntent; the toolbar settings go into its extras as the library does.</summary>
        public sealed class Builder : Java.Lang.Object
        {
            const string ExtraToolbarColor = "android.support.customtabs.extra.TOOLBAR_COLOR";
            const string ExtraTitleVisibility = "android.support.customtabs.extra.TITLE_VISIBILITY";
            const string ExtraEnableUrlbarHiding = "android.support.customtabs.extra.ENABLE_URLBAR_HIDING";

            readonly Intent intent = new Intent(Intent.ActionView);

            public Builder(CustomTabsSession session)
            {
            }

            public Builder SetToolbarColor(int color)
            {
                intent.PutExtra(ExtraToolbarColor, color);
                return this;
            }

            public Builder SetShowTitle(bool showTitle)
            {
                intent.PutExtra(ExtraTitleVisibility, showTitle ? 1 : 0);
                return this;
            }

            public Builder EnableUrlBarHiding()
            {
                intent.PutExtra(ExtraEnableUrlbarHiding, true);
                return this;
            }

            public CustomTabsIntent Build() => new CustomTabsIntent(intent);
        }
    }
}
