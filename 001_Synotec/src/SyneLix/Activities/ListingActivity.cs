/*
 * Hosts the ListingPR page; as a scroll-changed listener, it marks the presenter as
 * user-interacting on each reported scroll.
 */
using Android.App;
using Android.Content.PM;
using Synotec.Mobile.Presenters;
using Android.Runtime;
using Android.Views;

namespace SyneLix.Activities
{
    [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = ConfigChanges.Orientation
        | ConfigChanges.ScreenSize)]
    public class ListingActivity : ShelledActivityBase<ListingPR>, ViewTreeObserver.IOnScrollChangedListener
    {
        public void OnScrollChanged()
        {
            Presenter.IsUserInteracting = true;
        }
    }
}
