using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using SyneLix.Activities;
using SyneLix.Utils;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Presenters;
using Uri = Android.Net.Uri;

namespace SyneLix.Abstraction
{
    /// <summary>
    /// Android navigation: each presenter is shown by the activity made for its type
    /// (ShelledActivityBase of that presenter), which takes it as the current presenter when it
    /// is created. Ext* views become intents to other apps, started for a result with the view as
    /// the request code; what they hand back reaches the activity's OnActivityResult.
    /// </summary>
    public class Navigation : NavigationBase
    {
        // Intent actions and extras of the platform (MediaStore, Settings) by value.
        private const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        private const string ActionVideoCapture = "android.media.action.VIDEO_CAPTURE";
        private const string ActionRecordSound = "android.provider.MediaStore.RECORD_SOUND";
        private const string ExtraOutput = "output";
        private const string ActionWirelessSettings = "android.settings.WIRELESS_SETTINGS";
        private const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";

        private static Dictionary<Type, Type> _activityTypes;

        /// <summary>
        /// True while the app is not in front; the first resume after it comes back checks for
        /// updates.
        /// </summary>
        public static bool IsAppBackgrounded { get; set; }

        /// <summary>
        /// The last request handed to another app: its parameters (the capture path, a
        /// watermarker) go with what the app hands back.
        /// </summary>
        public NavigateRequest ExternalRequest { get; private set; }

        private Activity CurrentActivity => CurrentView as Activity ?? DroidUtils.CurrentActivity;

        protected override void ShowPresenter(IPagePresenter presenter, bool clearBackStack, bool animated)
        {
            var context = (Context)CurrentActivity ?? Application.Context;
            var intent = new Intent(context, ActivityTypeFor(presenter.GetType()));
            if (clearBackStack)
                intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
            if (!animated)
                intent.AddFlags(ActivityFlags.NoAnimation);
            context.StartActivity(intent);
        }

        protected override void ClosePresenter(IPagePresenter presenter)
        {
            if (presenter?.Context?.Context is Activity activity && !activity.IsFinishing)
                activity.Finish();
        }

        protected override void QueueOnUiThread(Action action)
        {
            new Handler(Looper.MainLooper).Post(action);
        }

        /// <summary>
        /// Opens a sign-in page whose end comes back to the app as a link.
        /// </summary>
        public override void LaunchAppForReturn(string url)
        {
            var context = (Context)CurrentActivity ?? Application.Context;
            var intent = new Intent(context, typeof(AppLinksActivity));
            intent.PutExtra("AppUrlForReturn", url);
            context.StartActivity(intent);
        }

        protected override bool StartExternal(NavigateRequest request)
        {
            var activity = CurrentActivity;
            if (activity == null)
                return false;
            Intent intent;
            try
            {
                intent = CreateIntent(request, activity);
            }
            catch (Exception e)
            {
                AppConfig.Logger.Error("StartExternal " + request.AppView, e);
                return false;
            }
            if (intent == null)
                return false;
            ExternalRequest = request;
            try
            {
                activity.StartActivityForResult(intent, (int)request.AppView);
                return true;
            }
            catch (ActivityNotFoundException e)
            {
                AppConfig.Logger.Error("StartExternal " + request.AppView, e);
                ExternalRequest = null;
                return false;
            }
        }

        /// <summary>
        /// The intent for an Ext* view, or null when its parameters can't make one (no number,
        /// no address, no file).
        /// </summary>
        private static Intent CreateIntent(NavigateRequest request, Activity activity)
        {
            var parameters = request.Parameters ?? Array.Empty<object>();
            var text = parameters.OfType<string>().FirstOrDefault(p => p.HasValue());
            switch (request.AppView)
            {
                case AppView.ExtImageCapture:
                {
                    // The camera writes the picture to the request's path, else the app's capture
                    // file; an old picture there must not pass for the new one.
                    var output = text ?? AppConfig.TempImageCapturePath;
                    if (File.Exists(output))
                        File.Delete(output);
                    var intent = new Intent(ActionImageCapture);
                    intent.PutExtra(ExtraOutput, Uri.FromFile(new Java.IO.File(output)));
                    intent.AddFlags(ActivityFlags.GrantWriteUriPermission);
                    return intent;
                }
                case AppView.ExtImageSelect:
                    return GetContent("image/*");
                case AppView.ExtImageMultiSelect:
                case AppView.Gallery:
                    return GetContent("image/*").PutExtra(Intent.ExtraAllowMultiple, true);
                case AppView.ExtVideoCapture:
                    return new Intent(ActionVideoCapture);
                case AppView.ExtVideoSelect:
                    return GetContent("video/*");
                case AppView.ExtAudioCapture:
                    return new Intent(ActionRecordSound);
                case AppView.ExtAudioSelect:
                    return GetContent("audio/*");
                case AppView.ExtFileSelect:
                    return GetContent("*/*");
                case AppView.ExtVideoPlay:
                case AppView.ExtAudioPlay:
                case AppView.ExtFileView:
                    return ViewFile(text, parameters.Length > 1 ? parameters[1] as string : null);
                case AppView.ExtWeb:
                    if (!text.HasValue())
                        return null;
                    return new Intent(Intent.ActionView, Uri.Parse(text.Contains("://") ? text : "https://" + text));
                case AppView.ExtEmail:
                    return text.HasValue() ? new Intent(Intent.ActionSendto, Uri.Parse(WithScheme(text, "mailto:"))) : null;
                case AppView.ExtSms:
                    return text.HasValue() ? new Intent(Intent.ActionSendto, Uri.Parse(WithScheme(text, "smsto:"))) : null;
                case AppView.ExtDialer:
                    return text.HasValue() ? new Intent(Intent.ActionDial, Uri.Parse(WithScheme(text, "tel:"))) : null;
                case AppView.ExtWirelessSettings:
                    return new Intent(ActionWirelessSettings);
                case AppView.ExtAndroidBatteryOptimization:
                    return new Intent(ActionApplicationDetailsSettings, Uri.Parse("package:" + activity.PackageName));
                default:
                    return null;
            }
        }

        private static Intent GetContent(string mimeType)
        {
            return new Intent(Intent.ActionGetContent).SetType(mimeType).AddCategory(Intent.CategoryOpenable);
        }

        private static string WithScheme(string value, string scheme)
        {
            return value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? value : scheme + value.Trim();
        }

        /// <summary>
        /// Shows a file in the app for its type: the file is shared through the phone's media
        /// store under its friendly name, which other apps can read.
        /// </summary>
        private static Intent ViewFile(string filePath, string friendlyFileName)
        {
            if (!filePath.HasValue() || !File.Exists(filePath))
                return null;
            var mimeType = SharedUtils.GetFileMimeType(filePath);
            var uri = (AppConfig.FileSystem as FileSystem)?.CopyFileToMediaStore(filePath, mimeType, friendlyFileName)
                      ?? Uri.FromFile(new Java.IO.File(filePath));
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, mimeType);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            return intent;
        }

        /// <summary>
        /// The activity class that shows presenters of the type: the one made from
        /// ShelledActivityBase of that presenter type.
        /// </summary>
        private static Type ActivityTypeFor(Type presenterType)
        {
            if (_activityTypes == null)
            {
                var types = new Dictionary<Type, Type>();
                foreach (var type in typeof(Navigation).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(ShelledActivityBase).IsAssignableFrom(t)))
                {
                    for (var b = type.BaseType; b != null; b = b.BaseType)
                    {
                        if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(ShelledActivityBase<>))
                        {
                            types[b.GetGenericArguments()[0]] = type;
                            break;
                        }
                    }
                }
                _activityTypes = types;
            }
            for (var t = presenterType; t != null; t = t.BaseType)
            {
                if (_activityTypes.TryGetValue(t, out var activityType))
                    return activityType;
            }
            throw new NotSupportedException("No activity shows " + presenterType.Name);
        }
    }
}
