/*
 * Hosts the IconBoardPR page through ShelledActivityBase; rotation and resizing don't recreate it.
 */
using Android.App;
using Android.Content.PM;
using Synotec.Mobile.Presenters;

namespace SyneLix.Activities
{
    [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = ConfigChanges.Orientation
        | ConfigChanges.ScreenSize)]
    public class IconBoardActivity : ShelledActivityBase<IconBoardPR>
    {
    }
}
