// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;

namespace Android.StandIn
{
    /// <summary>
    /// What the phone (the host program or a test) sets and drives: the data folder, the screen, the activity stack
    /// (launch, back, current activity), permissions, results from outside apps, and the dialogs and toasts on screen.
    /// Lifecycle work is queued on <see cref="MainThread"/>: pump it to make things happen.
    /// </summary>
    public static class Host
    {
        static string dataDirectory;
        static readonly List<Activity> stack = new List<Activity>();
        static readonly List<ExternalRequest> external = new List<ExternalRequest>();
        static readonly HashSet<string> granted = new HashSet<string>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<string> toasts = new List<string>();
        static readonly List<(int Id, string Title, string Text)> notifications = new List<(int Id, string Title, string Text)>();
        static bool everLaunched;

        // ---- screen ----

        /// <summary>Screen width in pixels (portrait).</summary>
        public const int ScreenWidthPixels = 1080;

        /// <summary>Screen height in pixels (portrait; the whole screen is the window, no status or navigation bar).</summary>
        public const int ScreenHeightPixels = 1920;

        /// <summary>Pixels per dp.</summary>
        public const float Density = 2.625f;

        /// <summary>Dots per inch (Xdpi, Ydpi, DensityDpi).</summary>
        public const int DensityDpi = 420;

        internal static void FillMetrics(Android.Util.DisplayMetrics m)
        {
            m.WidthPixels = ScreenWidthPixels;
            m.HeightPixels = ScreenHeightPixels;
            m.Density = Density;
            m.ScaledDensity = Density;
            m.DensityDpi = (Android.Util.DisplayMetricsDensity)DensityDpi;
            m.Xdpi = DensityDpi;
            m.Ydpi = DensityDpi;
        }

        // ---- storage ----

        /// <summary>
        /// The one folder all app storage lives under: files/, cache/, shared_prefs/, external/ (public directories),
        /// content/ (MediaStore rows). Default: the SYNOTEC_DATA_DIR environment variable, else TEMP/synotec-android.
        /// Created on first use.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                if (dataDirectory == null)
                {
                    var env = System.Environment.GetEnvironmentVariable("SYNOTEC_DATA_DIR");
                    dataDirectory = string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "synotec-android") : env;
                }
                Directory.CreateDirectory(dataDirectory);
                return dataDirectory;
            }
            set => dataDirectory = value == null ? null : Path.GetFullPath(value);
        }

        /// <summary>The app's package name (Context.PackageName, the foreground process name).</summary>
        public static string PackageName { get; set; } = "com.fendavex.synotec";

        // ---- activities ----

        /// <summary>The activity stack, bottom first (finished ones are gone).</summary>
        public static IReadOnlyList<Activity> Activities
        {
            get
            {
                lock (stack)
                    return stack.ToArray();
            }
        }

        /// <summary>The activity on top of the stack (the one on screen), or null.</summary>
        public static Activity CurrentActivity
        {
            get
            {
                lock (stack)
                    return stack.Count == 0 ? null : stack[stack.Count - 1];
            }
        }

        /// <summary>True once the app was launched and its last activity finished ('back' left the app).</summary>
        public static bool HasExited
        {
            get
            {
                lock (stack)
                    return everLaunched && stack.Count == 0;
            }
        }

        /// <summary>Raised on the UI thread after each activity lifecycle step that changed the stack or the top activity.</summary>
        public static event EventHandler StackChanged;

        /// <summary>Starts an activity of the app the way the launcher does (action MAIN, category LAUNCHER, new task); queued.</summary>
        public static void Launch(Type activityType)
        {
            var intent = new Intent(Application.Context, activityType)
                .SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).AddFlags(ActivityFlags.NewTask);
            StartActivity(Application.Context, intent, -1, null);
        }

        /// <summary>
        /// Hands the app an intent from outside it, as the system does when another app opens a link (its Data) the
        /// app's activity takes: starts the activity the intent names, in a new task; queued.
        /// </summary>
        public static void Open(Intent intent)
        {
            StartActivity(Application.Context, new Intent(intent).AddFlags(ActivityFlags.NewTask), -1, null);
        }

        /// <summary>The back key: cancels the top cancelable dialog, else calls OnBackPressed on the current activity; queued.</summary>
        public static void Back()
        {
            MainThread.Post(() =>
            {
                var dialog = TopDialog;
                if (dialog != null)
                {
                    if (dialog.Cancelable)
                        dialog.Cancel();
                    return;
                }
                CurrentActivity?.OnBackPressed();
            });
        }

        /// <summary>Finishes every activity (the process goes away); queued.</summary>
        public static void FinishAll()
        {
            foreach (var a in Activities.Reverse())
                a.Finish();
        }

        internal static void StartActivity(Context from, Intent intent, int requestCode, Activity caller)
        {
            if (intent == null)
                throw new ArgumentNullException(nameof(intent));
            intent = new Intent(intent);
            MainThread.Post(() => DoStart(from, intent, requestCode, caller));
        }

        static void Changed() => StackChanged?.Invoke(null, EventArgs.Empty);

        static void DoStart(Context from, Intent intent, int requestCode, Activity caller)
        {
            var type = intent.ComponentType;
            if (type == null)
            {
                var request = new ExternalRequest(intent, requestCode, requestCode >= 0 ? caller : null);
                lock (external)
                    external.Add(request);
                if (request.ForResult && caller.State == Activity.LifecycleState.Resumed)
                {
                    caller.PerformPause();
                    caller.PerformStop();
                }
                Changed();
                return;
            }
            everLaunched = true;
            var top = CurrentActivity;
            var flags = intent.Flags;

            // an existing instance takes the intent: SINGLE_TOP on the top one, CLEAR_TOP or a singleTask activity further down
            if (((flags & ActivityFlags.SingleTop) != 0 && top != null && top.GetType() == type && !top.IsFinishing)
                || (((flags & ActivityFlags.ClearTop) != 0 && (flags & ActivityFlags.SingleTop) != 0
                        || type.GetCustomAttribute<ActivityAttribute>(false)?.LaunchMode == Android.Content.PM.LaunchMode.SingleTask)
                    && Activities.Any(a => a.GetType() == type && !a.IsFinishing)))
            {
                var target = Activities.Last(a => a.GetType() == type && !a.IsFinishing);
                foreach (var above in Activities.SkipWhile(a => a != target).Skip(1).Reverse())
                    Remove(above);
                var resumed = target.State == Activity.LifecycleState.Resumed;
                if (resumed)
                    target.PerformPause();
                target.PerformNewIntent(intent);
                // as Android does, one that finished in OnNewIntent is not resumed
                if (!target.IsFinishing)
                    BringUp(target);
                Changed();
                return;
            }

            List<Activity> toClear = null;
            if ((flags & ActivityFlags.ClearTask) != 0 && (flags & ActivityFlags.NewTask) != 0)
                toClear = Activities.ToList();
            else if ((flags & ActivityFlags.ClearTop) != 0 && Activities.Any(a => a.GetType() == type))
            {
                var existing = Activities.Last(a => a.GetType() == type);
                toClear = Activities.SkipWhile(a => a != existing).ToList();
            }

            if (top != null && top.State == Activity.LifecycleState.Resumed)
                top.PerformPause();

            Activity activity;
            try
            {
                activity = (Activity)Activator.CreateInstance(type);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            activity.Intent = intent;
            if (requestCode >= 0 && caller != null)
                activity.SetResultTarget(caller, requestCode);
            lock (stack)
                stack.Add(activity);
            activity.PerformCreate(Application.Context);
            if (activity.IsFinishing)
            {
                // finished in OnCreate: it never shows, the one below comes back
                Remove(activity);
                if (top != null && !top.IsDestroyed && !top.IsFinishing && CurrentActivity == top)
                    BringUp(top);
                Changed();
                return;
            }
            BringUp(activity);

            if (toClear != null)
                foreach (var old in Enumerable.Reverse(toClear))
                    if (old != activity)
                        Remove(old);
            if (top != null && !top.IsDestroyed)
            {
                if (top.State == Activity.LifecycleState.Paused && CurrentActivity != top)
                    top.PerformStop();
                if (top.IsFinishing || top.NoHistory)
                    Remove(top);
            }
            Changed();
        }

        internal static void BringUp(Activity activity)
        {
            if (activity.State == Activity.LifecycleState.Stopped)
                activity.PerformRestart();
            if (activity.State == Activity.LifecycleState.Created)
                activity.PerformStart();
            if (activity.State == Activity.LifecycleState.Started || activity.State == Activity.LifecycleState.Paused)
                activity.PerformResume();
        }

        internal static void Finish(Activity activity)
        {
            MainThread.Post(() =>
            {
                if (activity.IsDestroyed)
                    return;
                Remove(activity);
                Changed();
            });
        }

        /// <summary>Takes a finishing activity off the stack: pause, hand its result back, resume the one below, stop, destroy.</summary>
        static void Remove(Activity activity)
        {
            if (activity.IsDestroyed)
                return;
            bool wasTop = CurrentActivity == activity;
            if (activity.State == Activity.LifecycleState.Resumed)
                activity.PerformPause();
            lock (stack)
                stack.Remove(activity);
            var target = activity.ResultTarget;
            if (target != null && !target.IsDestroyed)
                target.PerformActivityResult(activity.ResultRequestCode, activity.ResultCode, activity.ResultData);
            if (wasTop)
            {
                var below = CurrentActivity;
                if (below != null && !below.IsFinishing)
                    BringUp(below);
            }
            if (activity.State == Activity.LifecycleState.Started || activity.State == Activity.LifecycleState.Paused)
                activity.PerformStop();
            activity.PerformDestroy();
            // as the window manager does with a destroyed activity's windows: its dialogs leave the screen (no dismiss)
            lock (dialogs)
                dialogs.RemoveAll(d => d.Context == activity);
        }

        // ---- input ----

        [ThreadStatic]
        static Android.Views.View touchTarget;

        internal static Android.Views.View TouchTarget => touchTarget;

        /// <summary>
        /// Taps the view the way a finger does, on the UI thread: a down and an up touch event at the view's centre go
        /// through its activity's DispatchTouchEvent and down the view's ancestors to the view (whatever the layout
        /// geometry), so touch listeners, Touch handlers, focus-on-touch and Click (or an adapter view's ItemClick) all
        /// happen as on a phone. Returns whether the up event was handled. Call it on the UI thread.
        /// </summary>
        public static bool Tap(Android.Views.View view)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            var loc = new int[2];
            view.GetLocationOnScreen(loc);
            float x = loc[0] + view.Width / 2f, y = loc[1] + view.Height / 2f;
            var activity = CurrentActivity;
            var now = MainThread.UptimeMillis;
            var saved = touchTarget;
            touchTarget = view;
            try
            {
                bool Send(Android.Views.MotionEventActions action)
                {
                    var e = Android.Views.MotionEvent.Obtain(now, MainThread.UptimeMillis, action, x, y, 0);
                    if (activity != null && view.OwnerWindow == activity.Window)
                        return activity.DispatchTouchEvent(e);
                    var root = view.RootView;
                    e.SetLocation(x - root.Left, y - root.Top);
                    return root.DispatchTouchEvent(e);
                }
                Send(Android.Views.MotionEventActions.Down);
                return Send(Android.Views.MotionEventActions.Up);
            }
            finally
            {
                touchTarget = saved;
            }
        }

        /// <summary>
        /// Draws a finger across the view, as Tap does a touch: down at from, moves in steps, up at to (points relative
        /// to the view's top left corner), all through the activity's DispatchTouchEvent to the view. Returns whether
        /// the up event was handled. Call it on the UI thread.
        /// </summary>
        public static bool Drag(Android.Views.View view, float fromX, float fromY, float toX, float toY, int steps = 10)
        {
            if (view == null)
                throw new ArgumentNullException(nameof(view));
            var loc = new int[2];
            view.GetLocationOnScreen(loc);
            var activity = CurrentActivity;
            var now = MainThread.UptimeMillis;
            var saved = touchTarget;
            touchTarget = view;
            try
            {
                bool Send(Android.Views.MotionEventActions action, float at)
                {
                    float x = loc[0] + fromX + (toX - fromX) * at, y = loc[1] + fromY + (toY - fromY) * at;
                    var e = Android.Views.MotionEvent.Obtain(now, MainThread.UptimeMillis, action, x, y, 0);
                    if (activity != null && view.OwnerWindow == activity.Window)
                        return activity.DispatchTouchEvent(e);
                    var root = view.RootView;
                    e.SetLocation(x - root.Left, y - root.Top);
                    return root.DispatchTouchEvent(e);
                }
                Send(Android.Views.MotionEventActions.Down, 0);
                for (int i = 1; i < steps; i++)
                    Send(Android.Views.MotionEventActions.Move, i / (float)steps);
                return Send(Android.Views.MotionEventActions.Up, 1);
            }
            finally
            {
                touchTarget = saved;
            }
        }

        // ---- outside apps ----

        /// <summary>Intents sent to outside apps, oldest first.</summary>
        public static IReadOnlyList<ExternalRequest> ExternalRequests
        {
            get
            {
                lock (external)
                    return external.ToArray();
            }
        }

        /// <summary>
        /// Hands back the outside app's result to the newest request still waiting for one (StartActivityForResult):
        /// its activity gets OnActivityResult(requestCode, resultCode, data) and is resumed; queued.
        /// Returns false when no request waits.
        /// </summary>
        public static bool DeliverResult(Result resultCode, Intent data)
        {
            ExternalRequest request;
            lock (external)
            {
                request = external.LastOrDefault(r => r.ForResult && !r.Completed);
                if (request == null)
                    return false;
                request.Completed = true;
            }
            MainThread.Post(() =>
            {
                var caller = request.Caller;
                if (caller.IsDestroyed)
                    return;
                caller.PerformActivityResult(request.RequestCode, resultCode, data);
                if (CurrentActivity == caller)
                    BringUp(caller);
                Changed();
            });
            return true;
        }

        // ---- permissions ----

        /// <summary>Permissions granted so far (RequestPermissions grants everything asked).</summary>
        public static IReadOnlyCollection<string> GrantedPermissions
        {
            get
            {
                lock (granted)
                    return granted.ToArray();
            }
        }

        internal static bool IsGranted(string permission)
        {
            lock (granted)
                return permission != null && granted.Contains(permission);
        }

        internal static void Grant(IEnumerable<string> permissions)
        {
            lock (granted)
                foreach (var p in permissions)
                    if (p != null)
                        granted.Add(p);
        }

        // ---- dialogs and toasts ----

        /// <summary>Dialogs on screen, oldest first.</summary>
        public static IReadOnlyList<Dialog> ShowingDialogs
        {
            get
            {
                lock (dialogs)
                    return dialogs.ToArray();
            }
        }

        /// <summary>The newest dialog on screen, or null; a dialog of an activity under the current one is hidden behind it.</summary>
        public static Dialog TopDialog
        {
            get
            {
                var current = CurrentActivity;
                lock (dialogs)
                    return dialogs.LastOrDefault(d => OwnerOf(d.Context) is not Activity a || a == current);
            }
        }

        static Activity OwnerOf(Context c)
        {
            while (c is not Activity && c is ContextWrapper w)
                c = w.BaseContext;
            return c as Activity;
        }

        internal static void DialogShown(Dialog d)
        {
            lock (dialogs)
            {
                dialogs.Remove(d);
                dialogs.Add(d);
            }
        }

        internal static void DialogHidden(Dialog d)
        {
            lock (dialogs)
                dialogs.Remove(d);
        }

        /// <summary>Texts of every toast shown so far, oldest first.</summary>
        public static IReadOnlyList<string> Toasts
        {
            get
            {
                lock (toasts)
                    return toasts.ToArray();
            }
        }

        internal static void ToastShown(string text)
        {
            lock (toasts)
                toasts.Add(text ?? "");
        }

        // ---- notifications ----

        /// <summary>Every notification posted so far (NotificationManager.Notify), oldest first: its id, title and text.</summary>
        public static IReadOnlyList<(int Id, string Title, string Text)> Notifications
        {
            get
            {
                lock (notifications)
                    return notifications.ToArray();
            }
        }

        internal static void NotificationPosted(int id, string title, string text)
        {
            lock (notifications)
                notifications.Add((id, title ?? "", text ?? ""));
        }
    }
}
