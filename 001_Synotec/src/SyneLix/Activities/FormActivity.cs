/*
 * Hosts the form page and adds three things: horizontal swipe navigation, NFC tag reading for a
 * waiting widget, and handling of results from external camera or gallery screens. Every touch
 * passes through a GestureDetector first. Its fling handler turns long, mostly horizontal swipes
 * into SwipeLeft or SwipeRight calls on the presenter. OnActivityResult maps the request code back
 * to an AppView and caps gallery picks. It then queues the result's processing on the presenter's
 * background worker, which reports back through HandleExternalResultInPR or
 * HandleExternalResultError.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Synotec.Common;
using Synotec.Common.Utils;
using SyneLix.Abstraction;
using SyneLix.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Presenters.FormWidgets;
using Java.Lang;
using Exception = System.Exception;
using Math = System.Math;

namespace SyneLix.Activities
{
    [Activity(Theme = "@style/Theme.Synotec", ConfigurationChanges = ConfigChanges.Orientation
        | ConfigChanges.ScreenSize)]
    public class FormActivity : ShelledActivityBase<FormPR>, GestureDetector.IOnGestureListener
    {
        /// <summary>
        /// Minimum horizontal fling speed, in pixels per second, for a swipe to count.
        /// </summary>
        private const int SWIPE_THRESHOLD_VELOCITY = 200;
        /// <summary>
        /// Physical horizontal density of the display, so swipe distances are measured in inches
        /// rather than raw pixels.
        /// </summary>
        private int _pixelsPerInch;

        private GestureDetector _gestureDetector;


        /// <summary>
        /// When true, OnFling returns false at once, so no swipe navigation happens.
        /// </summary>
        public bool IgnoreTouches { get; set; }


        protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // After a low-memory restart the base class is already restarting the app, so no
            // density or gesture detector is set up.
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
                return;
            NoCardBackground = true;
            using (var displayMetrics = new DisplayMetrics())
            {
                WindowManager!.DefaultDisplay!.GetRealMetrics(displayMetrics);
                // Xdpi is truncated to int; the metrics object is disposed right after this read.
                _pixelsPerInch = (int)displayMetrics.Xdpi;
            }
            _gestureDetector = new(this, this);
        }

        protected override void OnNewIntent(Intent? intent)
        {
            base.OnNewIntent(intent);
            // NFC intents go to the NFC manager only while some widget is waiting for input;
            // otherwise the tag is ignored.
            if (Presenter.FindWaitingWidget() == null)
                return;
            var device = AppConfig.DeviceInfo as Device;
            device?.NFCManager?.HandleIntent(intent);
        }

        public override bool DispatchTouchEvent(MotionEvent? mv)
        {
            // Without a loaded model, every touch is consumed and dropped.
            if (Presenter?.Model == null)
                return true;

            // A touch the gesture detector claims, which here is only an accepted fling, is not
            // passed on to child views.
            var didComplete = _gestureDetector.OnTouchEvent(mv);
            if (!didComplete)
                return base.DispatchTouchEvent(mv);

            return didComplete;
        }

        public bool OnFling(MotionEvent? e1, MotionEvent? e2, float velocityX, float velocityY)
        {
            if (IgnoreTouches) return false;
            try
            {
                // Flings that start in the top 40 dp are ignored, or in the top 120 dp when the
                // pages tab is visible.
                var overlayTouchExceptionHeight = DroidUtils.Dps(40);
                if (Presenter.Page.PagesTab.Visible)
                    overlayTouchExceptionHeight = overlayTouchExceptionHeight + DroidUtils.Dps(80);
                if (e1.GetY() < overlayTouchExceptionHeight)
                    return false;
                // Example at 400 dpi: a swipe counts only if it drifts no more than 200 px
                // vertically, moves more than 400 px horizontally and has a horizontal speed of at
                // least 200 px/s.
                if (Math.Abs(e1.GetY() - e2.GetY()) > _pixelsPerInch / 2 || Math.Abs(velocityX) < SWIPE_THRESHOLD_VELOCITY)
                    return false;
                // A finger moving right to left calls SwipeLeft; moving left to right calls
                // SwipeRight.
                if (e1.GetX() - e2.GetX() > _pixelsPerInch)
                {
                    Presenter?.SwipeLeft();
                    return true;
                }
                if (e2.GetX() - e1.GetX() > _pixelsPerInch)
                {
                    Presenter?.SwipeRight();
                    return true;
                }
            }
            catch { }

            return false;
        }

        public bool OnScroll(MotionEvent? e1, MotionEvent? e2, float distanceX, float distanceY)
        {
            return false;
        }

        protected override void OnPause()
        {
            var device = AppConfig.DeviceInfo as Device;
            // Foreground NFC dispatch is turned off before the base pause, which also disables
            // dispatch on its own adapter reference.
            if (device?.NFCManager?.NfcAdapter != null)
                device.NFCManager.NfcAdapter.DisableForegroundDispatch(this);
            base.OnPause();
        }
        public bool OnDown(MotionEvent? e)
        {
            return false;
        }

        public bool OnSingleTapUp(MotionEvent? e)
        {
            return false;
        }

        public void OnLongPress(MotionEvent? e)
        {
        }

        public void OnShowPress(MotionEvent? e)
        {
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent? data)
        {
            // Request codes are AppView values, so the code that launched the external screen
            // tells which view the result belongs to.
            var fromView = (AppView)requestCode;

            // A cancelled result is delivered at once on this thread with a null payload.
            if (resultCode == Result.Canceled)
            {
                Presenter.HandleExternalResult(fromView, null); // no need for background thread
                return;
            }

            var loadingMessage = AppStrings.Current.Loading;
            var captureGeo = false;
            var widget = Presenter.FindWaitingWidget();
            if (widget is ImageWidgetPR imagePR)
                captureGeo = imagePR.IncludeGeo;
            if (widget is GalleryWidgetPR galleryPR)
            {
                // ClipData holds a multi-selection; a single pick without ClipData counts as one
                // image.
                var count = data?.ClipData?.ItemCount ?? 1;
                captureGeo = galleryPR.IncludeGeo;
                // Example: picking 8 images with 10 open slots exceeds the limit of 6, so a toast
                // shows the limit and the picker reopens under the Gallery request code, which
                // routes its result back here.
                if (count > 6
                    && 6 <= galleryPR.OpenImageSlots)
                {
                    Toast.MakeText(this, string.Format(AppStrings.Current.GalleryMaxImages, 6),
                        ToastLength.Short)?.Show();
                    var intent = new Intent();
                    intent.SetAction(Intent.ActionGetContent);
                    intent.PutExtra(Intent.ExtraAllowMultiple, true);
                    intent.SetType("image/*");
                    StartActivityForResult(intent, (int)AppView.Gallery);
                    return;
                }
                // Example: picking 5 images with 3 slots left shows a toast naming the 3 remaining
                // slots and reopens the picker. With 6 or more open slots, only the branch above
                // can apply.
                if (count > galleryPR.OpenImageSlots
                    && 6 > galleryPR.OpenImageSlots)
                {
                    Toast.MakeText(this, string.Format(AppStrings.Current.GalleryImagesLeft, galleryPR.OpenImageSlots),
                        ToastLength.Short)?.Show();
                    var intent = new Intent();
                    intent.SetAction(Intent.ActionGetContent);
                    intent.PutExtra(Intent.ExtraAllowMultiple, true);
                    intent.SetType("image/*");
                    StartActivityForResult(intent, (int)AppView.Gallery);
                    return;
                }
            }
           
            if (widget is GalleryMediaWidgetPR galleryMediaPR)
                captureGeo = galleryMediaPR.IncludeGeo;

            // When geo capture is wanted but no position is known yet, the busy message says GPS
            // is being captured.
            if (captureGeo && AppConfig.Geo.LastPosition == null)
                loadingMessage = AppStrings.Current.CapturingGPS;

            // The resize target is read on the UI thread, and the busy indicator is shown before
            // the work is queued.
            var imgResizeTo = Presenter.ImgResizeTo;
            Presenter.SetBusy(true, loadingMessage);
            Presenter.BgWorker?.Queue(() =>
                DroidUtils.ProcessActivityResult(fromView, data!, this, HandleExternalResultInPR, HandleExternalResultError, imgResizeTo, captureGeo));
        }

        protected void HandleExternalResultError(string errorMessage)
        {
            // Prefers this activity's presenter; if it is null, falls back to the navigation's
            // current presenter when that is a FormPR, and drops the error otherwise.
            var relFormPR = Presenter ?? AppConfig.Navigation.CurrentPresenter as FormPR;
            if (relFormPR == null)
                return;
            relFormPR.ShowCriticalError(errorMessage);
        }
        protected void HandleExternalResultInPR(AppView fromView, object result)
        {
            // Uses the same presenter fallback as the error path; the result is dropped when no
            // FormPR is available.
            var relFormPR = Presenter ?? AppConfig.Navigation.CurrentPresenter as FormPR;
            if (relFormPR == null)
                return;
            relFormPR.HandleExternalResult(fromView, result);
        }
    }
}
