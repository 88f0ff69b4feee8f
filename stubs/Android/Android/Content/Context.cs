// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
    /// <summary>
    /// Access to the app's environment: resources, storage folders (under <see cref="Host.DataDirectory"/>),
    /// system services, preferences and starting activities (through the stand-in's activity stack).
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string AlarmService = "alarm";
        public const string AudioService = "audio";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LayoutInflaterService = "layout_inflater";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string PrintService = "print";
        public const string SensorService = "sensor";
        public const string TelephonyService = "phone";
        public const string VibratorService = "vibrator";
        public const string WindowService = "window";

        protected Context()
        {
        }

        protected Context(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual string PackageName => Host.PackageName;

        public virtual Resources Resources => Resources.System;

        public virtual ContentResolver ContentResolver => ContentResolver.Instance;

        public virtual PackageManager PackageManager => PackageManager.Instance;

        public virtual Java.IO.File FilesDir => Dir("files");

        public virtual Java.IO.File CacheDir => Dir("cache");

        public virtual Java.IO.File DataDir => Dir("");

        public virtual Java.IO.File ExternalCacheDir => Dir(Path.Combine("external", "Android", "data", PackageName, "cache"));

        public virtual Java.IO.File GetExternalFilesDir(string type)
        {
            var rel = Path.Combine("external", "Android", "data", PackageName, "files");
            return Dir(string.IsNullOrEmpty(type) ? rel : Path.Combine(rel, type));
        }

        public virtual Java.IO.File GetDir(string name, FileCreationMode mode) => Dir("app_" + name);

        static Java.IO.File Dir(string relative)
        {
            var path = string.IsNullOrEmpty(relative) ? Host.DataDirectory : Path.Combine(Host.DataDirectory, relative);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        /// <summary>The named system service (the same object for the process), or null for one the stand-in lacks.</summary>
        public virtual Java.Lang.Object GetSystemService(string name) => SystemServices.Get(this, name);

        /// <summary>
        /// The mode argument is ignored in this stub, unlike Android, which rejects the
        /// world-readable and world-writeable modes on recent versions.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        public virtual void StartActivity(Intent intent) => Host.StartActivity(this, intent, -1, null);

        public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));

        /// <summary>
        /// The options bundle is dropped in this stub, whereas Android applies the launch options
        /// it carries.
        /// </summary>
        public virtual void StartActivity(Intent intent, Bundle options) => StartActivity(intent);

        public virtual Permission CheckSelfPermission(string permission) => Host.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public virtual Permission CheckCallingOrSelfPermission(string permission) => CheckSelfPermission(permission);

        /// <summary>
        /// Does nothing in this stub, unlike Android, which delivers the intent to the matching
        /// registered receivers.
        /// </summary>
        public virtual void SendBroadcast(Intent intent)
        {
        }
    }
}
