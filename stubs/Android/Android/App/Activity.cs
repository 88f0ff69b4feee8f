// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// A screen. The stand-in's activity stack (Android.StandIn.Host) creates it from an Intent and drives its lifecycle
    /// on the main thread: AttachBaseContext, OnCreate, OnStart, OnResume (then OnAttachedToWindow once);
    /// OnPause, OnStop, OnDestroy when it finishes; OnActivityResult, OnNewIntent, OnRequestPermissionsResult.
    /// </summary>
    public class Activity : ContextThemeWrapper
    {
        internal enum LifecycleState
        {
            Initialized,
            Created,
            Started,
            Resumed,
            Paused,
            Stopped,
            Destroyed,
        }

        Window window;
        Resources overrideResources;
        FragmentManager fragmentManager;
        bool attachedToWindow;

        public Activity()
        {
        }

        protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        internal LifecycleState State { get; private set; }

        internal Activity ResultTarget { get; private set; }

        internal int ResultRequestCode { get; private set; } = -1;

        internal Result ResultCode { get; private set; } = Result.Canceled;

        internal Intent ResultData { get; private set; }

        internal bool NoHistory => (Intent != null && (Intent.Flags & ActivityFlags.NoHistory) != 0)
            || GetType().GetCustomAttribute<ActivityAttribute>(false)?.NoHistory == true;

        internal void SetResultTarget(Activity target, int requestCode)
        {
            ResultTarget = target;
            ResultRequestCode = requestCode;
        }

        public Intent Intent { get; set; }

        public Application Application => Application.Instance;

        public bool IsFinishing { get; private set; }

        public bool IsDestroyed => State == LifecycleState.Destroyed;

        public bool IsTaskRoot => Host.Activities.FirstOrDefault() == this;

        public string Title { get; set; }

        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        public Window Window => window ??= new Window(this);

        public IWindowManager WindowManager => (IWindowManager)GetSystemService(WindowService);

        public override Resources Resources => overrideResources ?? base.Resources;

        public FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);

        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        public View CurrentFocus => Window.CurrentFocus;

        public void ApplyOverrideConfiguration(Configuration overrideConfiguration)
        {
            // This stub accepts the call at any time and replaces any earlier override, unlike
            // Android, which throws IllegalStateException once resources have been read or an
            // override configuration has already been set.
            overrideResources = new Resources(new Configuration(overrideConfiguration));
        }

        // ---- lifecycle callbacks ----

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPostResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        public virtual void OnAttachedToWindow()
        {
        }

        public virtual void OnDetachedFromWindow()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnWindowFocusChanged(bool hasFocus)
        {
        }

        public virtual void OnLowMemory()
        {
        }

        public virtual bool DispatchTouchEvent(MotionEvent ev)
        {
            if (Window.DecorView.DispatchTouchEvent(ev))
                return true;
            return OnTouchEvent(ev);
        }

        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        // ---- driven by the stand-in's activity stack ----

        internal void PerformCreate(Context baseContext)
        {
            AttachBase(baseContext);
            State = LifecycleState.Created;
            // OnCreate always gets a null savedInstanceState in this stub, unlike Android, which
            // passes the saved Bundle when it recreates an activity.
            OnCreate(null);
        }

        internal void PerformStart()
        {
            OnStart();
            State = LifecycleState.Started;
        }

        internal void PerformRestart()
        {
            OnRestart();
            State = LifecycleState.Created;
        }

        internal void PerformResume()
        {
            OnResume();
            State = LifecycleState.Resumed;
            OnPostResume();
            if (!attachedToWindow)
            {
                attachedToWindow = true;
                Window.Attach();
                OnAttachedToWindow();
            }
            OnWindowFocusChanged(true);
        }

        internal void PerformPause()
        {
            OnPause();
            State = LifecycleState.Paused;
        }

        internal void PerformStop()
        {
            OnStop();
            State = LifecycleState.Stopped;
        }

        internal void PerformDestroy()
        {
            IsFinishing = true;
            OnDestroy();
            State = LifecycleState.Destroyed;
            if (attachedToWindow)
            {
                attachedToWindow = false;
                Window.Detach();
                OnDetachedFromWindow();
            }
        }

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        // ---- actions ----

        /// <summary>Runs the action now on the UI thread, or queues it there from another thread.</summary>
        public void RunOnUiThread(Action action) => MainThread.RunOrPost(action);

        public void Finish()
        {
            if (IsDestroyed)
                return;
            IsFinishing = true;
            Host.Finish(this);
        }

        public void SetResult(Result resultCode)
        {
            ResultCode = resultCode;
            ResultData = null;
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode) => Host.StartActivity(this, intent, requestCode, this);

        public virtual void StartActivityForResult(Type activityType, int requestCode) => StartActivityForResult(new Intent(this, activityType), requestCode);

        /// <summary>Grants every permission asked: the activity is paused (the permission screen), gets OnRequestPermissionsResult, and resumes; queued.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var asked = (string[])(permissions ?? new string[0]).Clone();
            MainThread.Post(() =>
            {
                if (IsDestroyed)
                    return;
                bool wasResumed = State == LifecycleState.Resumed;
                if (wasResumed)
                    PerformPause();
                Host.Grant(asked);
                OnRequestPermissionsResult(requestCode, asked, asked.Select(p => Permission.Granted).ToArray());
                if (wasResumed && Host.CurrentActivity == this && !IsFinishing)
                    Host.BringUp(this);
            });
        }

        /// <summary>
        /// This stub always answers false, unlike Android, which returns true when the user has
        /// denied the permission before without choosing not to be asked again.
        /// </summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => false;

        public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

        public void SetContentView(View view) => Window.SetContentView(view);

        public View FindViewById(int id) => Window.FindViewById(id);

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        public override string ToString() => GetType().Name;
    }
}
