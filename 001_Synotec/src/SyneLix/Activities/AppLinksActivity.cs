/*
 * Receives incoming app links or NFC tag intents, passes the URL to the navigation layer and then
 * finishes itself. It can also act as a bounce point that opens a return URL in a Custom Tab or
 * the in-app ExtWeb view. OnCreate chooses between these two roles by checking for the
 * AppUrlForReturn extra. Two flags carry state from OnPause to OnResume, so that coming back from
 * a launched tab runs HandleIntent with no intent. When navigation is not ready yet, the URL is
 * forwarded to StartupActivity.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Synotec.Common;
using Synotec.Common.Utils;
using SyneLix.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using AndroidX.Browser.CustomTabs;

namespace SyneLix.Activities;

/// <summary>
/// SingleTask makes a later link reach the running instance through OnNewIntent instead of creating
/// a second instance.
/// </summary>
[Activity(LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
public class AppLinksActivity : Activity
{
    /// <summary>
    /// Set right after a Custom Tab is launched, so the pause caused by that tab can be recognised
    /// in OnPause.
    /// </summary>
    private bool _isLaunchingCustomTab;
    /// <summary>
    /// Set by OnPause when a tab was just launched; the next OnResume clears it and finishes the
    /// link handling.
    /// </summary>
    private bool _isReturningFromCustomTab;

    public AppLinksActivity()
    {
    }

    public AppLinksActivity(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // A caller that wants a URL opened and the user brought back passes it as AppUrlForReturn.
        // This path skips HandleIntent and its Finish, so the activity stays alive while the tab
        // is shown.
        if (Intent.Extras != null && Intent.Extras.ContainsKey("AppUrlForReturn"))
        {
            string returnUrl = Intent.Extras.Get("AppUrlForReturn").ToString() ?? string.Empty;
            LaunchAppForReturn(returnUrl);
            return;
        }

        HandleIntent(Intent);
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        // Intents replayed from the recents list carry LaunchedFromHistory; skipping them keeps an
        // old link from being handled twice.
        if (!intent!.Flags.HasFlag(ActivityFlags.LaunchedFromHistory))
        {
            HandleIntent(intent);
        }
    }

    protected override void OnResume()
    {
        base.OnResume();
        if (_isReturningFromCustomTab)
        {
            _isReturningFromCustomTab = false;
            // With a null intent HandleIntent reads an empty URL, and its finally block finishes
            // the activity.
            HandleIntent(null);
        }
    }

    protected override void OnPause()
    {
        base.OnPause();
        if (_isLaunchingCustomTab)
        {
            _isReturningFromCustomTab = true;
            _isLaunchingCustomTab = false;
        }
    }

    private void LaunchAppForReturn(string url)
    {
        // URLs that IsHttpUrl accepts open in a Custom Tab tinted with the provider's TitleColor1,
        // or the default background colour when there is none; all other URLs go to the ExtWeb
        // view.
        if (url.IsHttpUrl())
        {
            var manager = new CustomTabsActivityManager(this);
            var color = AppConfig.Provider?.Config?.TitleColor1 ?? AppConfig.Styles.Color_DefaultBg1;
            var builder = new CustomTabsIntent.Builder(manager.Session)
                .SetToolbarColor((int)DroidUtils.ToColor(color))
                .SetShowTitle(true)
                .EnableUrlBarHiding();
            var intent = builder.Build();
            // NoHistory keeps the tab out of the back stack, and NewTask starts it in its own
            // task.
            intent.Intent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask);
            intent.LaunchUrl(this, Android.Net.Uri.Parse(url));
            _isLaunchingCustomTab = true;
        }
        else
        {
            AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtWeb, url));
        }
    }

    private void HandleIntent(Intent? intent)
    {
        try
        {
            // The URL comes from the intent's data URI; when there is none, the intent is read as
            // an NFC intent through NFCManager.ReadIntent.
            string url = intent == null ? string.Empty : intent.Data?.ToString() ?? NFCManager.ReadIntent(intent);

            if (AppConfig.Navigation != null && url.HasValue())
            {
                // With SyncOnAppLink, the page shows a busy message and a forced update check runs
                // first. The link is handled only in that check's completion callback, which is
                // marshalled back onto the UI thread.
                if (AppConfig.Provider?.Config?.SyncOnAppLink == true)
                {
                    AppConfig.Navigation.CurrentPresenter?.SetBusy(true, AppStrings.Current.CheckingForUpdates);
                    TransferWorker.CheckForUpdates(() => RunOnUiThread(() =>
                    {
                        AppConfig.Navigation.CurrentPresenter?.SetBusy(false);
                        AppConfig.Navigation.HandleIncomingAppLink(url);
                    }), forceCheck: true);
                }
                else
                {
                    AppConfig.Navigation.HandleIncomingAppLink(url);
                }
            }
            else
            {
                // first-run: no navigation context yet — launch app first, then handle URL afterward
                var startIntent = new Intent(ApplicationContext, typeof(StartupActivity));
                Bundle? extras = new Bundle();
                // The URL travels to StartupActivity as the LaunchUrl string extra, even when it
                // is empty.
                extras.PutString("LaunchUrl", url);
                startIntent.PutExtras(extras);
                StartActivity(startIntent);
            }
        }
        finally
        {
            Finish(); // kill this URL-launch holding activity after reading the URL
        }
    }
}
