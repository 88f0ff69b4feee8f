// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content
{
    /// <summary>
    /// A description of an operation: the activity type to start (or an action for an outside app), categories,
    /// flags, data Uri, MIME type and extras.
    /// </summary>
    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionEdit = "android.intent.action.EDIT";
        public const string ActionPick = "android.intent.action.PICK";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionDial = "android.intent.action.DIAL";
        public const string ActionCall = "android.intent.action.CALL";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraEmail = "android.intent.extra.EMAIL";

        readonly List<string> categories = new List<string>();
        Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext, type);
        }

        public Intent(Intent other)
        {
            // A package set through SetPackage is not carried into the copy in this stub, while
            // Android's copy constructor copies the package along with the other fields.
            Action = other.Action;
            Data = other.Data;
            Type = other.Type;
            Flags = other.Flags;
            ComponentType = other.ComponentType;
            Component = other.Component;
            ClipData = other.ClipData;
            categories.AddRange(other.categories);
            if (other.extras != null)
                extras = new Bundle(other.extras);
        }

        /// <summary>The activity class this intent names, when it names one of the app's own types.</summary>
        public Type ComponentType { get; private set; }

        public ComponentName Component { get; set; }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string DataString => Data?.ToString();

        public string Type { get; set; }

        public ActivityFlags Flags { get; set; }

        public ClipData ClipData { get; set; }

        public ICollection<string> Categories => categories.Count == 0 ? null : categories;

        /// <summary>The extras, or null when none were put.</summary>
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        Bundle EnsureExtras() => extras ??= new Bundle();

        public bool HasCategory(string category) => categories.Contains(category);

        public Intent AddCategory(string category)
        {
            if (!categories.Contains(category))
                categories.Add(category);
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetPackage(string packageName)
        {
            Package = packageName;
            return this;
        }

        public string Package { get; private set; }

        public Intent SetClass(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext, type);
            return this;
        }

        /// <summary>Names a class by name; it counts as the app's own activity when a loaded type has that full name.</summary>
        public Intent SetClassName(string packageName, string className)
        {
            Component = new ComponentName(packageName, className);
            ComponentType = FindType(className);
            return this;
        }

        public Intent SetComponent(ComponentName component)
        {
            Component = component;
            ComponentType = component == null ? null : FindType(component.ClassName);
            return this;
        }

        static Type FindType(string className)
        {
            if (string.IsNullOrEmpty(className))
                return null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType(className, false);
                if (t != null && typeof(Android.App.Activity).IsAssignableFrom(t))
                    return t;
            }
            return null;
        }

        public bool HasExtra(string name) => extras != null && extras.ContainsKey(name);

        public Intent PutExtras(Bundle bundle)
        {
            if (bundle != null)
                EnsureExtras().PutAll(bundle);
            return this;
        }

        public Intent PutExtras(Intent src)
        {
            if (src?.extras != null)
                EnsureExtras().PutAll(src.extras);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            EnsureExtras().PutString(name, value);
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            EnsureExtras().PutBoolean(name, value);
            return this;
        }

        public Intent PutExtra(string name, int value)
        {
            EnsureExtras().PutInt(name, value);
            return this;
        }

        public Intent PutExtra(string name, long value)
        {
            EnsureExtras().PutLong(name, value);
            return this;
        }

        public Intent PutExtra(string name, double value)
        {
            EnsureExtras().PutDouble(name, value);
            return this;
        }

        public Intent PutExtra(string name, string[] value)
        {
            EnsureExtras().PutStringArray(name, value);
            return this;
        }

        public Intent PutExtra(string name, Bundle value)
        {
            EnsureExtras().PutBundle(name, value);
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            EnsureExtras().PutRaw(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable[] value)
        {
            EnsureExtras().PutRaw(name, value);
            return this;
        }

        /// <summary>
        /// Any stored value is turned into text with ToString here, so an int extra of 5 reads as
        /// "5"; Android returns null when the extra under that name is not a string.
        /// </summary>
        public string GetStringExtra(string name) => extras?.GetRaw(name) is object v ? v.ToString() : null;

        public bool GetBooleanExtra(string name, bool defaultValue) => extras?.GetRaw(name) is bool b ? b : defaultValue;

        public int GetIntExtra(string name, int defaultValue) => extras?.GetRaw(name) is int i ? i : defaultValue;

        public long GetLongExtra(string name, long defaultValue) => extras?.GetRaw(name) is long l ? l : defaultValue;

        public double GetDoubleExtra(string name, double defaultValue) => extras?.GetRaw(name) is double d ? d : defaultValue;

        public string[] GetStringArrayExtra(string name) => extras?.GetRaw(name) as string[];

        public Bundle GetBundleExtra(string name) => extras?.GetRaw(name) as Bundle;

        public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetRaw(name) as Java.Lang.Object;

        public IParcelable[] GetParcelableArrayExtra(string name) => extras?.GetRaw(name) as IParcelable[];

        public void RemoveExtra(string name) => extras?.Remove(name);

        public static Intent CreateChooser(Intent target, string title)
        {
            return new Intent("android.intent.action.CHOOSER").PutExtra("android.intent.extra.INTENT", target).PutExtra("android.intent.extra.TITLE", title);
        }

        public override string ToString()
        {
            return "Intent { " + (Action != null ? "act=" + Action + " " : "") + (categories.Count > 0 ? "cat=[" + string.Join(",", categories) + "] " : "")
                + (Data != null ? "dat=" + Data + " " : "") + (Type != null ? "typ=" + Type + " " : "")
                + (Component != null ? "cmp=" + Component.ClassName + " " : "") + (Flags != 0 ? "flg=0x" + ((int)Flags).ToString("x") + " " : "") + "}";
        }
    }
}
