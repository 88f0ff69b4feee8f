// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;

namespace Android.Views
{
    /// <summary>
    /// An activity's window: a decor view the size of the screen holding the content frame (android:id/content) where
    /// SetContentView puts the layout. Once attached (the activity's first resume) layout requests are served by a
    /// layout pass queued on the main thread, after which the tree's ViewTreeObserver raises GlobalLayout.
    /// </summary>
    public class Window : Java.Lang.Object
    {
        readonly Activity activity;
        readonly Decor decor;
        readonly ContentFrame content;
        bool layoutScheduled;

        internal Window(Activity activity)
        {
            this.activity = activity;
            decor = new Decor(activity, this);
            decor.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            content = new ContentFrame(activity) { Id = Android.Resource.Id.Content };
            decor.AddView(content, new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
            Token = new WindowToken();
        }

        public Context Context => activity;

        public View DecorView => decor;

        internal bool IsAttached { get; private set; }

        internal IBinder Token { get; }

        public View CurrentFocus => decor.FindFocus();

        public SoftInput SoftInputMode { get; private set; }

        public Format Format { get; private set; }

        public Drawable BackgroundDrawable { get; private set; }

        public Color StatusBarColor { get; private set; }

        public Color NavigationBarColor { get; private set; }

        public void SetSoftInputMode(SoftInput mode) => SoftInputMode = mode;

        public void SetFormat(Format format) => Format = format;

        public void SetBackgroundDrawable(Drawable drawable) => BackgroundDrawable = drawable;

        public void SetBackgroundDrawableResource(int resId) => BackgroundDrawable = resId == 0 ? null : activity.Resources.GetDrawable(resId, null);

        public void SetStatusBarColor(Color color) => StatusBarColor = color;

        public void SetNavigationBarColor(Color color) => NavigationBarColor = color;

        public View FindViewById(int id) => decor.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => decor.FindViewById(id) as T;

        internal void SetContentView(int layoutResID)
        {
            content.RemoveAllViews();
            LayoutInflater.From(activity).Inflate(layoutResID, content, true);
        }

        public void SetContentView(View view)
        {
            content.RemoveAllViews();
            if (view != null)
                content.AddView(view, view.LayoutParameters ?? new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        internal void Attach()
        {
            IsAttached = true;
            decor.DispatchAttachedToWindow();
            ScheduleLayout();
        }

        internal void Detach()
        {
            decor.DispatchDetachedFromWindow();
            IsAttached = false;
        }

        /// <summary>Queues one layout pass of the whole window (several requests make one pass).</summary>
        internal void ScheduleLayout()
        {
            if (layoutScheduled || !IsAttached)
                return;
            layoutScheduled = true;
            MainThread.Post(PerformLayout);
        }

        void PerformLayout()
        {
            layoutScheduled = false;
            if (!IsAttached)
                return;
            decor.Layout(0, 0, Host.ScreenWidthPixels, Host.ScreenHeightPixels);
            decor.ViewTreeObserver.DispatchOnGlobalLayout();
        }

        /// <summary>The window's root view.</summary>
        internal sealed class Decor : ViewGroup
        {
            public Decor(Context context, Window owner) : base(context)
            {
                Owner = owner;
            }

            public Window Owner { get; }

            protected override LayoutParams GenerateDefaultLayoutParams() => new MarginLayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
        }

        /// <summary>The content frame (a FrameLayout in Android).</summary>
        sealed class ContentFrame : Android.Widget.FrameLayout
        {
            public ContentFrame(Context context) : base(context)
            {
            }
        }

        sealed class WindowToken : Java.Lang.Object, IBinder
        {
        }
    }
}
