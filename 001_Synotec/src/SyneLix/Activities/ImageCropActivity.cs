/*
 * Hosts the ImageCropPR page, and after the base setup removes the visible-size handler that
 * ShelledActivityBase<T> subscribes in OnCreate.
 */
using Android.App;
using Android.Content.PM;
using Synotec.Mobile.Presenters;

namespace SyneLix.Activities
{
    [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = ConfigChanges.Orientation
        | ConfigChanges.ScreenSize)]
    public class ImageCropActivity : ShelledActivityBase<ImageCropPR>
    {
        protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // WindowRoot is null when the base OnCreate returned before setting the layout.
            if (WindowRoot != null)
                WindowRoot.ViewTreeObserver.GlobalLayout -= CheckIfVisibleScreenSizeChanged; // cropper screws this up
        }
    }
}
