/*
 * Adds the typed presenter and its page view to the shell. OnCreate puts a focus-catching dummy
 * view and the presenter's native page view, tagged ROOT, into WindowRoot. A GlobalLayout handler
 * then keeps the page's flex height in step with the visible window, for example when the keyboard
 * opens. Attach and configuration events refresh the device display info, and OnResumeInternal
 * reassigns the page host before the presenter resumes.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using SyneLix.Abstraction;
using SyneLix.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;

namespace SyneLix.Activities
{
    public abstract class ShelledActivityBase<T> : ShelledActivityBase where T : class, IPagePresenter
    {
        /// <summary>
        /// Null when the current presenter is not a T.
        /// </summary>
        public T? Presenter
        {
            get
            {
                return IPresenter as T;
            }
        }

        public override FrameLayout RootView
        {
            get
            {
                // Found through the ROOT tag set on the page view in OnCreate; null before that.
                return WindowRoot.FindViewWithTag(new Java.Lang.String("ROOT")) as FrameLayout;
            }
        }


        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
                return;

            var pageView = Presenter.VPage.ToNative();
            pageView.Tag = new Java.Lang.String("ROOT");
            // AdjustResize shrinks the window for the keyboard, and the GlobalLayout handler reads
            // that new size.
            Window.SetSoftInputMode(SoftInput.AdjustResize);
            FocusableDummyView = new LinearLayout(this)
            {
                Focusable = true,
                FocusableInTouchMode = true
            };
            if (CurrentFocus == null)
                FocusableDummyView.RequestFocus();
            // The dummy view is added before the page, so it comes first among WindowRoot's
            // children.
            WindowRoot.AddView(FocusableDummyView);
            WindowRoot.AddView(pageView);
            WindowRoot.ViewTreeObserver.GlobalLayout += CheckIfVisibleScreenSizeChanged;
        }

        public override void OnAttachedToWindow() // rotates, etc.
        {
            base.OnAttachedToWindow();
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
                return;
            (AppConfig.DeviceInfo as Device).SetDisplayInfo(this);
            Presenter?.SetPageDimensions();
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            // Captures the old size before the new layout. The handler waits for the first layout
            // with a different size, then unsubscribes itself and refreshes display info; while
            // the size stays the same, it remains subscribed.
            var oldHeight = Window.DecorView.Height;
            var oldWidth = Window.DecorView.Width;

            void @decorLayoutComplete(object sender, EventArgs e)
            {
                if (Window.DecorView.Height != oldHeight || Window.DecorView.Width != oldWidth)
                {
                    Window.DecorView.ViewTreeObserver.GlobalLayout -= decorLayoutComplete;
                    (AppConfig.DeviceInfo as Device)?.SetDisplayInfo(this);
                }
            }
            Window.DecorView.ViewTreeObserver.GlobalLayout += decorLayoutComplete;
        }

        public void CheckIfVisibleScreenSizeChanged(object sender, EventArgs e)
        {
            try
            {
                var bounds = new Android.Graphics.Rect();
                WindowRoot.GetWindowVisibleDisplayFrame(bounds);
                var visibleHeightDps = DroidUtils.ToDps(bounds.Height());
                // Example: page height 600 dp against a visible height of 598 dp differs by 2,
                // under 5, so nothing changes. A visible height of 340 dp with the keyboard open
                // resizes the page to the root width by 340 dp.
                if (Math.Abs(Presenter.VPage.Flex.Height - visibleHeightDps) < 5) // close enough? don't resize
                    return;
                Presenter.VPage.Flex.SetBounds(DroidUtils.ToDps(WindowRoot.Width), visibleHeightDps);
            }
            catch { }
        }

        protected override void OnResumeInternal()
        {
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
                return;
            // Skips reassigning the page host while _ignoreResume is set.
            if (!_ignoreResume)
                Presenter.VPage.AssignHost(this);
            base.OnResumeInternal();
        }

        protected override void OnDestroy()
        {
            if (IsLowMemoryAppRestart || AppConfig.IoC == null)
            {
                base.OnDestroy();
                return;
            }
            // Removes the handler added in OnCreate so it does not outlive the activity.
            WindowRoot.ViewTreeObserver.GlobalLayout -= CheckIfVisibleScreenSizeChanged;
            base.OnDestroy();
        }
    }
}
