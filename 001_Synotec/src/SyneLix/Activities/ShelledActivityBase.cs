/*
 * Serves as the base for page-hosting activities: it binds the navigation's current presenter at
 * construction, sets the shell layout and background, and drives the presenter's lifecycle.
 * OnResume makes this activity the current view, checks for updates after a return from the
 * background, queues the presenter's resume work and enables NFC foreground dispatch. OnPause and
 * OnDestroy undo that dispatch and detach the page. When the IoC container lacks a DeviceBase,
 * OnCreate marks a low-memory restart and restarts the app, and most later overrides skip their
 * work. Permission requests share a single callback slot.
 */
using System;
using System.Linq;
using System.Drawing;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Nfc;
using SyneLix;
using Synotec.Common.Utils;
using SyneLix.Abstraction;
using SyneLix.UI;
using SyneLix.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using Java.Lang;
using Rect = System.Drawing.Rectangle;
using AndroidRectangle = Android.Graphics.Rect;
using AndroidResult = Android.App.Result;
using LinearLayout = Android.Widget.LinearLayout;
using Exception = System.Exception;
using String = System.String;
using Object = System.Object;
using IOException = System.IO.IOException;
using Console = System.Console;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Workers;
using Android.App.Roles;
using System.Collections.Generic;
using Android.Graphics;
using Synotec.Common;
using Math = System.Math;

// ReSharper disable InconsistentNaming
namespace SyneLix.Activities
{
    public abstract class ShelledActivityBase : Activity
    {
        protected bool _ignoreResume;//note: this variable can be used to ignore the OnResume for initial startup. that is useful for example for the initial QR scanner or for startup queries, that are processed by the presenters inside their activities

        private const int PERMISSIONS_REQUEST_ID = 1;
        /// <summary>
        /// Holds the single pending permission callback; null means no request is outstanding.
        /// </summary>
        private Action<bool> _permCallback = null;

        /// <summary>
        /// Set in the constructor from the navigation's current presenter; the typed subclass
        /// exposes it as Presenter.
        /// </summary>
        public IPagePresenter IPresenter { get; protected set; }
        public abstract FrameLayout RootView { get; }
        
        /// <summary>
        /// Looked up on each access, and null until SetContentView has run.
        /// </summary>
        public FrameLayout WindowRoot => FindViewById<FrameLayout>(Resource.Id.WindowRoot);

        protected bool NoCardBackground { get; set; }

        /// <summary>
        /// Invisible focusable view that takes focus away from an EditText, so the keyboard can be
        /// hidden after a tap elsewhere.
        /// </summary>
        public LinearLayout FocusableDummyView {get;set;}

        /// <summary>
        /// Fetched lazily in OnResume and cleared in OnDestroy.
        /// </summary>
        public Android.Nfc.NfcAdapter NfcAdapter { get; set; }

        /// <summary>
        /// Runs before OnCreate and takes whatever presenter navigation has made current. It gives
        /// the presenter and its page a ContextDroid wrapping this activity and makes this the
        /// current view. It does nothing when the container has no DeviceBase, and it logs
        /// exceptions instead of throwing them.
        /// </summary>
        public ShelledActivityBase()
        {
            try
            {
                if (AppConfig.IoC == null || !AppConfig.IoC.TryResolve(out DeviceBase _)) return;
                
                IPresenter = AppConfig.Navigation.CurrentPresenter;
                IPresenter.Context = IPresenter.VPage.Context = new ContextDroid(this);
                AppConfig.Navigation.CurrentView = this;
            }
            catch (Exception e)
            {
                AppConfig.Logger.Error("ShelledActivityBase", e);
            }
        }

        public ShelledActivityBase(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        protected bool IsAppOnForeground(Context context)
        {
            // True only if some running process with this package's name is reported as
            // foreground; an unavailable process list gives false.
            var appProcesses = ((ActivityManager)context
                .GetSystemService(Context.ActivityService)).RunningAppProcesses;

            if (appProcesses == null) return false;

            var packageName = context.PackageName;

            foreach (var appProcess in appProcesses)
            {
                if (appProcess.Importance ==
                    Importance.Foreground && appProcess.ProcessName.Equals(packageName))
                    return true;
            }

            return false;
        }

        protected void SetBackground()
        {
            // Uses the bundled background image when styles ask for one; otherwise builds a
            // RadiusDrawable from the page's BgGradient colours, so IPresenter must already be
            // bound.
            if (AppConfig.Styles.HasImageBackground)
                Window.SetBackgroundDrawableResource(Resource.Drawable.background);
            else
            using (var d = new RadiusDrawable
                   (IPresenter.VPage.BgGradient.Select(c => (int)c.Color.ToColor()).ToArray()))
                Window.SetBackgroundDrawable(d);
        }

        protected void HideKeyboard()
        {
            try
            {
                // Hiding the soft keyboard needs the content view's window token; with no token
                // nothing happens, and any failure is ignored.
                IBinder token = FindViewById(Android.Resource.Id.Content)?.WindowToken;
                if (token != null)
                using (var m = (InputMethodManager)GetSystemService(InputMethodService))
                    m.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
            } catch { }
        }

        public PressedAlphaButton GetNavButton(int btnResId)
        {
            return FindViewById<PressedAlphaButton>(btnResId);
        }

        protected virtual void AttachPage()
        {
            Window.SetBackgroundDrawable(null);
        }

        public virtual void DetachPage()
        {
        }

        /// <summary>
        /// True when OnCreate found the container unready and restarted the app; OnResume,
        /// OnDestroy and OnAttachedToWindow check it and skip their work.
        /// </summary>
        protected bool IsLowMemoryAppRestart { get; set; }
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            if (AppConfig.IoC == null || !AppConfig.IoC.TryResolve(out DeviceBase _))
            {//this is the case when a low memory restart happened, so we need to trigger a restart to get everything setup again
                IsLowMemoryAppRestart = true;
                DroidUtils.RestartApp(this, true);
                return;
            }
            
            // Requests the post-notifications permission before the shell layout is set.
            DroidUtils.EnsurePermissionsAsync(this, new List<string> { Android.Manifest.Permission.PostNotifications });
            
            SetContentView(Resource.Layout.activity_shelled);
            SetBackground();
        }

        protected override void OnResume()
        {
            base.OnResume();
            
            if (IsLowMemoryAppRestart || AppConfig.IoC == null) return;
            // Skips exactly one resume, for example the one that follows a permission dialog, and
            // clears the flag so the next resume runs normally.
            if (_ignoreResume)
            {
                _ignoreResume = false;
                return;
            }
            if (AppConfig.Navigation.HasRedirects && !IPresenter.IsFromRedirect) 
                return;//this means that there is a redirect and the current view is detached, so we can not process any events, that would restore the view and confuse the navigation
            
            AppConfig.Navigation.CurrentView = this;
            var isForeground = IsAppOnForeground(this);
            // IsAppBackgrounded was last set by OnStop or a previous resume; if it is true and the
            // app is now foreground, the user came back from the background. With WaitForAppSync,
            // the page stays busy until the update check finishes; otherwise the check runs
            // without blocking the page.
            if (isForeground && Navigation.IsAppBackgrounded && AppConfig.Provider != null)
            {//when app opens from background we want to check for app updates
                if (AppConfig.Provider.Config.WaitForAppSync)
                {
                    IPresenter?.SetBusy(true, AppStrings.Current.CheckingForUpdates);
                    TransferWorker.CheckForUpdates(() => {
                        IPresenter?.SetBusy(false);
                    });
                }
                else 
                    TransferWorker.CheckForUpdates();
            }
            // Recorded after the check so the next resume compares against the current state.
            Navigation.IsAppBackgrounded = !isForeground;
            // The presenter's resume work runs on its background worker, not on the UI thread.
            IPresenter?.BgWorker.Queue(OnResumeInternal);

            // Unless In(28439) returns true for the provider's MasterId, tag discovery is routed
            // to this activity while it is in the foreground. A null Provider also takes this
            // path, because null != true.
            if (AppConfig.Provider?.MasterId.In(28439) != true)
            {
                // Fetched once and reused; a device without NFC gets null and skips dispatch.
                NfcAdapter ??= NfcAdapter.GetDefaultAdapter(this);
                if (NfcAdapter == null)
                    return;

                // SingleTop makes tag intents reach this running instance instead of starting a
                // new one. The pending intent must be mutable so the system can add the tag extras.
                var intent = new Intent(this, this.GetType()).AddFlags(ActivityFlags.SingleTop);
                var pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.Mutable);
                // Only ACTION_TAG_DISCOVERED is filtered, with no tech lists, so tags of any type
                // are delivered.
                var tagDetected = new IntentFilter(NfcAdapter.ActionTagDiscovered);
                NfcAdapter.EnableForegroundDispatch(this, pendingIntent, new[] { tagDetected }, null);
            }
        }
        
        /// <summary>
        /// Queued from OnResume onto the presenter's background worker; the typed subclass
        /// overrides it to reassign the page host first.
        /// </summary>
        protected virtual void OnResumeInternal() => IPresenter?.OnResume();

        protected override void OnPause()
        {
            HideKeyboard();
            // The existing comment's reason applies: a collection is forced on every pause, before
            // dispatch is disabled and the base pause runs.
            GC.Collect();//sometimes we have issues when Camera component restarts, so we force GC collection after each Activity close/pause event
            NfcAdapter?.DisableForegroundDispatch(this);
            base.OnPause();
        }

        protected override void OnStop()
        {
            base.OnStop();
            // Recorded when the activity stops, so the next OnResume can tell it is returning from
            // the background.
            Navigation.IsAppBackgrounded = !IsAppOnForeground(this);
        }

        protected override void OnDestroy()
        {
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
            {
                base.OnDestroy();
                return;
            }

            // Detaches the presenter's page and drops the cached adapter before the base teardown.
            IPresenter?.VPage?.Detach();
			NfcAdapter = null;
            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            // Back presses go only to the presenter; the base handler is not called, so the
            // activity is not finished by default.
            IPresenter?.OnBackPressed();
        }

        public override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            if (IsLowMemoryAppRestart || AppConfig.IoC == null) return;

            // Requests a 32-bit RGBA window surface.
            Window.SetFormat(Format.Rgba8888);
        }

        /// <summary>
        /// Only one request may be outstanding at a time: a second caller gets false immediately
        /// while the first still waits. If RequestPermissions throws, the stored callback gets
        /// false and the slot is freed.
        /// </summary>
        public void PrepareAndRequestPermissionsAsync(List<string> neededPermissions, Action<bool> callback)
        {
            try
            {
                if (_permCallback != null)
                {
                    callback(false);
                    return;
                }
                
                _permCallback = callback;
                RequestPermissions(neededPermissions.ToArray(),PERMISSIONS_REQUEST_ID);
            }
            catch
            {
                _permCallback?.Invoke(false);
                _permCallback = null;
            }
        }

        /// <summary>
        /// Counts as granted only when grantResults has values and every one is Granted. The
        /// finally block runs even for another request code, so any pending callback fires and the
        /// slot is freed. It also sets _ignoreResume, so the resume after the dialog skips
        /// presenter work.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            bool res = false; 
            try
            {
                if (requestCode != PERMISSIONS_REQUEST_ID || _permCallback == null) return;
                res = grantResults.HasValues() && grantResults.All(r => r==Permission.Granted);
            }
            finally
            {
                _permCallback?.Invoke(res);
                _permCallback = null;
                _ignoreResume = true;
            }
        }

        /// <summary>
        /// Raw screen position of the last Down event, compared on Up or Cancel to tell a tap from
        /// a drag.
        /// </summary>
        float _lastX = 0, _lastY = 0;

        /// <summary>
        /// Example: Down at (100, 200) and Up at (104, 207) moves 4 + 7 = 11 px, which is more than
        /// 10, so it counts as a drag and focus is left alone.
        /// </summary>
        const int SCROLL_TOLERANCE = 10;

        public override bool DispatchTouchEvent(MotionEvent me)
        {
            switch (me.Action)
            {
                case MotionEventActions.Down:
                    _lastX = me.RawX;
                    _lastY = me.RawY;
                    return base.DispatchTouchEvent(me);
                case MotionEventActions.Up:
                case MotionEventActions.Cancel://this seems to happen after a swiping gesture
                    try
                    {
                        // Only a near-stationary tap while an EditText has focus goes further; a
                        // tap inside that editor's visible rectangle passes through unchanged.
                        if (Math.Abs(_lastX - me.RawX) + Math.Abs(_lastY - me.RawY) > SCROLL_TOLERANCE ||
                            !(CurrentFocus is EditText currentEditor))
                            return base.DispatchTouchEvent(me);

                        var viewRect = new AndroidRectangle();
                        currentEditor.GetGlobalVisibleRect(viewRect);
                        if (viewRect.Contains((int)me.RawX, (int)me.RawY))
                            return base.DispatchTouchEvent(me);

                        // For a tap outside the editor, focus moves to the dummy view before
                        // dispatch. If the tapped view did not take focus itself, the keyboard is
                        // hidden.
                        currentEditor.ClearFocus();
                        FocusableDummyView.RequestFocus();
                        var res = base.DispatchTouchEvent(me);
                        if (CurrentFocus == null || CurrentFocus == FocusableDummyView)
                            HideKeyboard();

                        return res;
                    }
                    catch (Exception e)
                    {
                        AppConfig.Logger.Error("DispatchTouchEvent", e, alwaysUploadError: false);
                        return base.DispatchTouchEvent(me);
                    }
                default:
                    return base.DispatchTouchEvent(me);
            }
        }

        protected override void AttachBaseContext(Context context)
        {//ignore the system font scale
            // A copy of the incoming configuration with FontScale 1 is applied before
            // base.AttachBaseContext, so text sizes ignore the user's font setting.
            var config = new Android.Content.Res.Configuration(context.Resources.Configuration);
            config.FontScale = 1;
            ApplyOverrideConfiguration(config);
            base.AttachBaseContext(context);
        }
    }
}
