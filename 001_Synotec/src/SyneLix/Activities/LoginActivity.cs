/*
 * Hosts the LoginPR page. When it is destroyed while AppConfig.User is still null, it tells the
 * Geo service the app is exiting; after a low-memory restart only the base teardown runs.
 */
using Android.App;
using Android.Content.PM;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;

namespace SyneLix.Activities
{
    [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = ConfigChanges.Orientation
        | ConfigChanges.ScreenSize)]
    public class LoginActivity : ShelledActivityBase<LoginPR>
    {
        protected override void OnDestroy()
        {
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
            {
                base.OnDestroy();
                return;
            }
            if (AppConfig.User == null)
                AppConfig.Geo.OnAppExit();
            base.OnDestroy();
        }
    }
}
