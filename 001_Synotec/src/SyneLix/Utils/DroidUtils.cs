using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using SyneLix.Activities;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Color = Android.Graphics.Color;
using Exception = System.Exception;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;

namespace SyneLix.Utils
{
    /// <summary>
    /// Android helpers: dp and pixel conversions, colours, the current activity, drawable ids,
    /// permissions, bitmap loading and the handling of what outside apps hand back.
    /// </summary>
    public static class DroidUtils
    {
        private static Activity _startActivity;
        private static Dictionary<string, int> _resourceDrawableIds;

        /// <summary>
        /// The activity on screen: the one navigation shows, else the one the app started from.
        /// </summary>
        public static Activity CurrentActivity => AppConfig.Navigation?.CurrentView as Activity ?? _startActivity;

        public static Context ApplicationContext => Application.Context ?? CurrentActivity?.ApplicationContext;

        /// <summary>
        /// The app's drawables by name (Resource.Drawable), e.g. "Form" for SystemIcon.Form.
        /// </summary>
        public static Dictionary<string, int> ResourceDrawableIds
        {
            get
            {
                if (_resourceDrawableIds == null)
                {
                    _resourceDrawableIds = typeof(Resource.Drawable)
                        .GetFields(BindingFlags.Public | BindingFlags.Static)
                        .Where(f => f.FieldType == typeof(int))
                        .ToDictionary(f => f.Name, f => (int)f.GetValue(null));
                }
                return _resourceDrawableIds;
            }
        }

        /// <summary>
        /// Called once the app's services are registered, with the launcher activity.
        /// </summary>
        public static void Initialise(Activity activity)
        {
            _startActivity = activity;
            _ = ResourceDrawableIds;
        }

        private static float Density => (ApplicationContext?.Resources ?? Android.Content.Res.Resources.System).DisplayMetrics.Density;

        /// <summary>
        /// Device-independent pixels to screen pixels, e.g. 10 dp at density 2.625 is 26 px.
        /// </summary>
        public static int Dps(this int dp) => (int)Math.Round(dp * Density);

        public static float Dps(this float dp) => dp * Density;

        /// <summary>
        /// Screen pixels to device-independent pixels, the reverse of Dps.
        /// </summary>
        public static int ToDps(int px) => (int)Math.Round(px / Density);

        /// <summary>
        /// A colour from "#RGB", "#RRGGBB" or "#AARRGGBB"; an empty or unreadable value is
        /// transparent.
        /// </summary>
        public static Color ToColor(this string color)
        {
            if (!color.HasValue())
                return Color.Transparent;
            try
            {
                return Color.ParseColor(color.Trim());
            }
            catch (Exception)
            {
                return Color.Transparent;
            }
        }

        /// <summary>
        /// A view id made from a name, the same for the same name on every run; ids stay below the
        /// range of the app's resource ids.
        /// </summary>
        public static int GetIdFromString(this string name)
        {
            if (!name.HasValue())
                return View.NoId;
            // FNV-1a, folded into 1 .. 0x3FFFFFFF.
            unchecked
            {
                uint hash = 2166136261;
                foreach (var c in name)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                return (int)(hash % 0x3FFFFFFF) + 1;
            }
        }

        /// <summary>
        /// Every view below the group that has an id, depth first.
        /// </summary>
        public static List<View> CollectNamedViews(this ViewGroup group)
        {
            var views = new List<View>();
            if (group == null)
                return views;
            for (var i = 0; i < group.ChildCount; i++)
            {
                var child = group.GetChildAt(i);
                if (child.Id != View.NoId)
                    views.Add(child);
                if (child is ViewGroup childGroup)
                    views.AddRange(childGroup.CollectNamedViews());
            }
            return views;
        }

        /// <summary>
        /// Calls back with true when every permission is granted, asking the user for the missing
        /// ones first; an activity that can't ask gets false.
        /// </summary>
        public static void EnsurePermissionsAsync(this Activity activity, List<string> permissions, Action<bool> callback = null)
        {
            if (activity == null)
            {
                callback?.Invoke(false);
                return;
            }
            var missing = (permissions ?? new List<string>())
                .Where(p => activity.CheckSelfPermission(p) != Permission.Granted)
                .ToList();
            if (missing.Count == 0)
            {
                callback?.Invoke(true);
                return;
            }
            if (activity is ShelledActivityBase shell)
            {
                shell.PrepareAndRequestPermissionsAsync(missing, granted => callback?.Invoke(granted));
                return;
            }
            callback?.Invoke(false);
        }

        public static bool IsGooglePlayServicesInstalled(Context context)
        {
            if (context == null)
                return false;
            return GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(context) == ConnectionResult.Success;
        }

        /// <summary>
        /// Starts the app again from its launcher screen; with clearTask every screen of the
        /// running app is closed.
        /// </summary>
        public static void RestartApp(Activity activity, bool clearTask)
        {
            var intent = new Intent(activity, typeof(StartupActivity));
            if (clearTask)
                intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
            activity.StartActivity(intent);
            activity.Finish();
        }

        /// <summary>
        /// Shows the minutes of the picker in steps of the interval, e.g. 00, 15, 30, 45 for 15;
        /// the picker's minute is then the index of the step.
        /// </summary>
        public static void SetMinuteIntervals(TimePicker timePicker, int interval)
        {
            if (timePicker == null || interval <= 1 || interval >= 60)
                return;
            var minuteId = Android.Content.Res.Resources.System.GetIdentifier("minute", "id", "android");
            if (!(timePicker.FindViewById(minuteId) is NumberPicker minutePicker))
                return;
            var values = Enumerable.Range(0, 60 / interval).Select(i => (i * interval).ToString("00")).ToArray();
            minutePicker.MinValue = 0;
            minutePicker.MaxValue = values.Length - 1;
            minutePicker.SetDisplayedValues(values);
        }

        /// <summary>
        /// Decodes a picture no larger than needed: the size is the target width in pixels, or the
        /// height with sizeIsHeight, or in dp with sizeInDps; smaller pictures are kept as they are
        /// unless upscale. Null when the file can't be read.
        /// </summary>
        public static Bitmap LoadAndResizeBitmap(this string fileName, int targetSize, bool sizeIsHeight = false, bool upscale = false, bool sizeInDps = false)
        {
            if (!fileName.HasValue() || !File.Exists(fileName))
                return null;
            if (sizeInDps)
                targetSize = targetSize.Dps();

            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeFile(fileName, options);
            var side = sizeIsHeight ? options.OutHeight : options.OutWidth;
            if (side <= 0 || targetSize <= 0)
                return BitmapFactory.DecodeFile(fileName);

            // Powers of two keep the decoded picture at least as large as the target.
            var sample = 1;
            while (side / (sample * 2) >= targetSize)
                sample *= 2;
            var bitmap = BitmapFactory.DecodeFile(fileName, new BitmapFactory.Options { InSampleSize = sample });
            if (bitmap == null)
                return null;

            var decodedSide = sizeIsHeight ? bitmap.Height : bitmap.Width;
            if (decodedSide == targetSize || (decodedSide < targetSize && !upscale))
                return bitmap;
            var scale = (float)targetSize / decodedSide;
            var resized = Bitmap.CreateScaledBitmap(bitmap, Math.Max(1, (int)Math.Round(bitmap.Width * scale)), Math.Max(1, (int)Math.Round(bitmap.Height * scale)), true);
            bitmap.Recycle();
            return resized;
        }

        /// <summary>
        /// Turns what an outside app handed back into the answer a form widget takes, on the
        /// caller's (background) thread: a captured or chosen file is copied into the temp folder,
        /// pictures are scaled to imgResizeTo, tagged with the position when captureGeo, and
        /// watermarked when the request carried a watermarker. Picked galleries get the list of
        /// pictures and the count of files that were not pictures.
        /// </summary>
        public static void ProcessActivityResult(AppView fromView, Intent data, Activity activity, Action<AppView, object> onSuccess, Action<string> onError, int imgResizeTo, bool captureGeo)
        {
            var request = (AppConfig.Navigation as Abstraction.Navigation)?.ExternalRequest;
            var parameters = request?.AppView == fromView || (fromView == AppView.Gallery && request?.AppView == AppView.ExtImageMultiSelect)
                ? request.Parameters ?? Array.Empty<object>()
                : Array.Empty<object>();
            var watermarker = parameters.OfType<ImageWatermarker>().FirstOrDefault();
            try
            {
                switch (fromView)
                {
                    case AppView.ExtImageCapture:
                    {
                        var capturePath = parameters.OfType<string>().FirstOrDefault(p => p.HasValue()) ?? AppConfig.TempImageCapturePath;
                        // A camera that hands back the picture instead of writing the output file
                        // has it copied there.
                        if (data?.Data != null)
                            CopyUriToFile(activity, data.Data, capturePath);
                        if (!File.Exists(capturePath))
                        {
                            onSuccess(fromView, null);
                            return;
                        }
                        var imagePath = NewTempPath(capturePath);
                        File.Move(capturePath, imagePath);
                        PrepareImage(imagePath, imgResizeTo, captureGeo, watermarker);
                        onSuccess(fromView, imagePath);
                        return;
                    }
                    case AppView.ExtImageMultiSelect:
                    case AppView.Gallery:
                    {
                        var images = new List<string>();
                        var excluded = 0;
                        foreach (var uri in GetResultUris(data))
                        {
                            var path = CopyUriToTemp(activity, uri);
                            if (path == null)
                                continue;
                            if (!path.IsImageFile())
                            {
                                File.Delete(path);
                                excluded++;
                                continue;
                            }
                            PrepareImage(path, imgResizeTo, captureGeo, watermarker);
                            images.Add(path);
                        }
                        onSuccess(fromView, Tuple.Create(images, excluded));
                        return;
                    }
                    case AppView.ExtImageSelect:
                    {
                        var uri = GetResultUris(data).FirstOrDefault();
                        var path = uri == null ? null : CopyUriToTemp(activity, uri);
                        if (path != null)
                            PrepareImage(path, imgResizeTo, captureGeo, watermarker);
                        onSuccess(fromView, path);
                        return;
                    }
                    default:
                    {
                        // Video, audio and files: the chosen or recorded file, copied.
                        var uri = GetResultUris(data).FirstOrDefault();
                        onSuccess(fromView, uri == null ? null : CopyUriToTemp(activity, uri));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                AppConfig.Logger.Error("ProcessActivityResult " + fromView, e);
                onError(ResultErrorMessage(fromView));
            }
            finally
            {
                watermarker?.ClearInstance();
            }
        }

        private static string ResultErrorMessage(AppView fromView)
        {
            switch (fromView)
            {
                case AppView.ExtVideoCapture:
                    return AppStrings.Current.CouldNotCaptureVideo;
                case AppView.ExtVideoSelect:
                    return AppStrings.Current.CouldNotChooseVideo;
                case AppView.ExtAudioCapture:
                    return AppStrings.Current.CouldNotCaptureAudio;
                case AppView.ExtAudioSelect:
                    return AppStrings.Current.CouldNotChooseAudio;
                case AppView.ExtFileSelect:
                    return AppStrings.Current.FileCouldNotBeRetrieved;
                default:
                    return AppStrings.Current.CouldNotCaptureImage;
            }
        }

        /// <summary>
        /// The picture is scaled and tagged first, so the watermark is drawn on the final size.
        /// </summary>
        private static void PrepareImage(string path, int imgResizeTo, bool captureGeo, ImageWatermarker watermarker)
        {
            if (captureGeo)
                AppConfig.Geo.WaitForCapture();
            AppConfig.DeviceInfo.ScaleImageAndAddMetaData(path, captureGeo ? AppConfig.Geo.LastPosition : null, imgResizeTo);
            watermarker?.ApplyToFile(path, considerPortraitInverted: false);
        }

        /// <summary>
        /// The data uri of the result, or every item of its clip data when several were picked.
        /// </summary>
        private static List<Uri> GetResultUris(Intent data)
        {
            var uris = new List<Uri>();
            if (data == null)
                return uris;
            var clip = data.ClipData;
            if (clip != null && clip.ItemCount > 0)
            {
                for (var i = 0; i < clip.ItemCount; i++)
                {
                    var uri = clip.GetItemAt(i)?.Uri;
                    if (uri != null)
                        uris.Add(uri);
                }
            }
            else if (data.Data != null)
            {
                uris.Add(data.Data);
            }
            return uris;
        }

        /// <summary>
        /// A copy of the uri's content in the temp folder, keeping its file name; null when it
        /// can't be read.
        /// </summary>
        private static string CopyUriToTemp(Context context, Uri uri)
        {
            var name = Path.GetFileName(uri.Path ?? string.Empty);
            var path = NewTempPath(name.HasValue() ? name : "result");
            return CopyUriToFile(context, uri, path) ? path : null;
        }

        private static bool CopyUriToFile(Context context, Uri uri, string path)
        {
            if (uri.Scheme == null || uri.Scheme == "file")
            {
                var source = uri.Scheme == null ? uri.ToString() : uri.Path;
                if (!File.Exists(source))
                    return false;
                if (source != path)
                    File.Copy(source, path, true);
                return true;
            }
            using (var input = (context ?? ApplicationContext).ContentResolver.OpenInputStream(uri))
            {
                if (input == null)
                    return false;
                using (var output = File.Create(path))
                    input.CopyTo(output);
            }
            return true;
        }

        /// <summary>
        /// A new file name in the temp folder with the extension of the given name.
        /// </summary>
        private static string NewTempPath(string name)
        {
            AppConfig.FileSystem.DirectoryCreate(AppConfig.FileSystem.TempFilesRoot);
            return Path.Combine(AppConfig.FileSystem.TempFilesRoot,
                Path.GetFileNameWithoutExtension(name) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(name));
        }
    }
}
