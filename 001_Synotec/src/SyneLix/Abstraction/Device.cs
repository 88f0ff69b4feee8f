using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Util;
using SkiaSharp;
using SyneLix.Activities;
using SyneLix.Utils;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;

namespace SyneLix.Abstraction
{
    /// <summary>
    /// The Android phone: screen size, connectivity, NFC, notifications, sounds and the picture
    /// work the forms need.
    /// </summary>
    public class Device : DeviceBase
    {
        private const string AlertChannelId = "synotec_alerts";
        private const string StatusChannelId = "synotec_status";
        private const int ReplaceableNotificationId = 1;
        private const string PreferencesName = "device";
        private const string SavedPasswordKey = "SavedPassword";
        private const string DeviceIdKey = "DeviceId";
        /// <summary>
        /// The smallest screen side, in dp, from which the device counts as a tablet.
        /// </summary>
        private const int TabletMinWidthDp = 600;
        /// <summary>
        /// Below this level of brightness (0-255) a pixel counts as written on when white space is
        /// cropped.
        /// </summary>
        private const int InkThreshold = 240;
        /// <summary>
        /// EXIF tags a picture keeps when it is scaled (the scaled picture is encoded anew).
        /// </summary>
        private static readonly string[] KeptExifTags = { "DateTime", "DateTimeOriginal", "DateTimeDigitized", "Make", "Model",
            "GPSLatitude", "GPSLatitudeRef", "GPSLongitude", "GPSLongitudeRef", "GPSAltitude", "GPSAltitudeRef",
            "GPSImgDirection", "GPSImgDirectionRef", "GPSSpeed", "GPSSpeedRef", "UserComment" };

        private readonly Context _context;
        private readonly PollingNotificationManager _notificationPolling = new PollingNotificationManager();
        private int _nextNotificationId = ReplaceableNotificationId + 1;

        public NFCManager NFCManager { get; }

        public Device(Activity activity)
        {
            _context = activity.ApplicationContext ?? activity;
            NFCManager = new NFCManager(activity);
            AppBuildVersion = ReadBuildVersion();
            ScreenInsets = new FlexSpacing(0);
            SetDisplayInfo(activity);
        }

        /// <summary>
        /// Takes the screen size in dp from the activity's window (the display before the window is
        /// laid out); a page on screen is resized when the size changed.
        /// </summary>
        public void SetDisplayInfo(Activity activity)
        {
            if (activity == null)
                return;
            var metrics = new DisplayMetrics();
            activity.WindowManager.DefaultDisplay.GetMetrics(metrics);
            var widthPx = metrics.WidthPixels;
            var heightPx = metrics.HeightPixels;
            var decor = activity.Window?.DecorView;
            if (decor != null && decor.Width > 0 && decor.Height > 0)
            {
                var frame = new Rect();
                decor.GetWindowVisibleDisplayFrame(frame);
                if (frame.Width() > 0 && frame.Height() > 0)
                {
                    widthPx = frame.Width();
                    heightPx = frame.Height();
                }
            }
            var density = metrics.Density > 0 ? metrics.Density : 1f;
            var width = (int)Math.Round(widthPx / density);
            var height = (int)Math.Round(heightPx / density);
            var changed = width != ScreenWidth || height != ScreenHeight;

            ScreenWidth = width;
            ScreenHeight = height;
            IsLandscape = width > height;
            IsTablet = Math.Min(width, height) >= TabletMinWidthDp;

            if (changed)
                AppConfig.Navigation?.CurrentPresenter?.SetPageDimensions();
        }

        public override bool HasSDCard => Android.OS.Environment.ExternalStorageState == Android.OS.Environment.MediaMounted;

        public override DeviceOS OS => DeviceOS.Android;

        public override bool IsBatteryUnrestricted
        {
            get
            {
                var power = _context.GetSystemService(Context.PowerService) as PowerManager;
                return power?.IsIgnoringBatteryOptimizations(_context.PackageName) ?? true;
            }
        }

        /// <summary>
        /// The Android API level, e.g. "34".
        /// </summary>
        public override string OSVersion => ((int)Build.VERSION.SdkInt).ToString(CultureInfo.InvariantCulture);

        public override string AppBuildVersion { get; protected set; }

        private string ReadBuildVersion()
        {
            try
            {
                return _context.PackageManager.GetPackageInfo(_context.PackageName, 0)?.VersionName;
            }
            catch (Exception e)
            {
                AppConfig.Logger?.Debug(e.Message, nameof(ReadBuildVersion));
                return null;
            }
        }

        public override bool HasInternetConn(IContext context)
        {
            var ctx = context?.Context as Context ?? _context;
            var connectivity = ctx.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
            return connectivity?.ActiveNetworkInfo?.IsConnected == true;
        }

        /// <summary>
        /// Kept encrypted in the app's preferences; there is none while no user key is loaded.
        /// </summary>
        public override string SavedPassword
        {
            get
            {
                var stored = Preferences.GetString(SavedPasswordKey, null);
                if (!stored.HasValue() || AppConfig.Crypto == null)
                    return null;
                try
                {
                    return AppConfig.Crypto.DecryptString(stored);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                var editor = Preferences.Edit();
                if (value.HasValue() && AppConfig.Crypto != null)
                    editor.PutString(SavedPasswordKey, AppConfig.Crypto.EncryptString(value));
                else
                    editor.Remove(SavedPasswordKey);
                editor.Apply();
            }
        }

        /// <summary>
        /// A support login's device, else this installation's own id: made once and kept in the
        /// app's preferences.
        /// </summary>
        public override Guid GetDeviceId()
        {
            var supportDevice = base.GetDeviceId();
            if (supportDevice != Guid.Empty)
                return supportDevice;
            if (Guid.TryParse(Preferences.GetString(DeviceIdKey, null), out var deviceId))
                return deviceId;
            deviceId = Guid.NewGuid();
            Preferences.Edit().PutString(DeviceIdKey, deviceId.ToString()).Apply();
            return deviceId;
        }

        private ISharedPreferences Preferences => _context.GetSharedPreferences(PreferencesName, FileCreationMode.Private);

        #region NFC

        public override void ReadNFC(IContext context, string mimeType, Action onTimeout, int timeoutSeconds)
        {
            NFCManager.StartRead(mimeType, onTimeout, timeoutSeconds);
        }

        public override void WriteNFC(IContext context, string mimeType, string value, bool lockOnWrite, Action onTimeout, int timeoutSeconds)
        {
            NFCManager.StartWrite(mimeType, value, lockOnWrite, onTimeout, timeoutSeconds);
        }

        public override bool TryCancelNFC()
        {
            if (!NFCManager.Cancel())
                return false;
            RaiseNFCCancelled();
            return true;
        }

        #endregion

        #region Notifications and sounds

        public override void RestartNotificationPolling()
        {
            _notificationPolling.RestartPolling();
        }

        /// <summary>
        /// There is no push service here, so notices come by polling the server.
        /// </summary>
        protected override bool OnEnsurePns()
        {
            _notificationPolling.RestartPolling();
            return true;
        }

        /// <summary>
        /// A replaceable notification takes the place of the previous replaceable one; tapping
        /// opens the url, or the app. It goes away after expirySecs (0: stays).
        /// </summary>
        public override void ShowNotification(string title, string body, bool playSound = false, string url = null, int expirySecs = 5, bool replaceable = true)
        {
            try
            {
                var manager = (NotificationManager)_context.GetSystemService(Context.NotificationService);
                var channelId = playSound ? AlertChannelId : StatusChannelId;
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    manager.CreateNotificationChannel(new NotificationChannel(channelId, AppStrings.Current.AppName,
                        playSound ? NotificationImportance.High : NotificationImportance.Low));
                }

                var intent = url.HasValue()
                    ? new Intent(Intent.ActionView, Uri.Parse(url))
                    : new Intent(_context, typeof(StartupActivity)).AddFlags(ActivityFlags.NewTask);
                var pendingIntent = PendingIntent.GetActivity(_context, 0, intent, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);

                var builder = new Notification.Builder(_context, channelId)
                    .SetContentTitle(title)
                    .SetContentText(body)
                    .SetSmallIcon(Resource.Drawable.icon)
                    .SetContentIntent(pendingIntent)
                    .SetAutoCancel(true);
                if (expirySecs > 0)
                    builder.SetTimeoutAfter(expirySecs * 1000L);

                manager.Notify(replaceable ? ReplaceableNotificationId : _nextNotificationId++, builder.Build());
            }
            catch (Exception e)
            {
                AppConfig.Logger.Error("ShowNotification", e);
            }
        }

        public override void PlaySound(DeviceSound sound)
        {
            switch (sound)
            {
                case DeviceSound.ScannerBeep:
                    var tone = new ToneGenerator(Android.Media.Stream.Notification, ToneGenerator.MaxVolume);
                    tone.StartTone(Tone.PropBeep, 150);
                    // The generator is released once the beep has played.
                    new Handler(Looper.MainLooper).PostDelayed(tone.Release, 300);
                    break;
            }
        }

        #endregion

        #region Pictures

        public override void RemoveFromIconCache(string iconName) => DroidImageLoader.RemoveFromIconCache(iconName);

        public override void PurgeIconCache() => DroidImageLoader.Purge();

        public override ImageWatermarker GetWatermarker() => new Watermarker();

        public override QrCode GetQrGenerator() => new QrCodeGenerator();

        /// <summary>
        /// Scales the picture so its longer side is at most maxSize, turned upright.
        /// </summary>
        public override void ResizeImageFile(string filePath, int maxSize)
        {
            ScaleImage(filePath, maxSize);
        }

        /// <summary>
        /// Scales the picture (see ResizeImageFile) and stamps it with the time and, when given,
        /// the position: latitude and longitude, altitude, heading, speed (km/h, or mph for
        /// imperial providers) and the accuracy in the user comment, as Geo reads them back.
        /// </summary>
        public override void ScaleImageAndAddMetaData(string filePath, GeoPosition gpsInfo, int imgResizeTo = 800)
        {
            ScaleImage(filePath, imgResizeTo);
            if (!filePath.IsJpegFile())
                return;
            var exif = new ExifInterface(filePath);
            var now = CoreTime.Now.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
            exif.SetAttribute("DateTime", now);
            if (exif.GetAttribute("DateTimeOriginal") == null)
                exif.SetAttribute("DateTimeOriginal", now);
            if (gpsInfo != null)
            {
                exif.SetAttribute("GPSLatitude", ToExifDegrees(gpsInfo.Latitude));
                exif.SetAttribute("GPSLatitudeRef", gpsInfo.Latitude < 0 ? "S" : "N");
                exif.SetAttribute("GPSLongitude", ToExifDegrees(gpsInfo.Longitude));
                exif.SetAttribute("GPSLongitudeRef", gpsInfo.Longitude < 0 ? "W" : "E");
                exif.SetAttribute("GPSAltitude", ToExifRational(Math.Abs(gpsInfo.Altitude)));
                exif.SetAttribute("GPSAltitudeRef", gpsInfo.Altitude < 0 ? "1" : "0");
                exif.SetAttribute("GPSImgDirection", ToExifRational(gpsInfo.Heading));
                exif.SetAttribute("GPSImgDirectionRef", "T");
                var imperial = AppConfig.Provider?.MeasurementType == MeasurementType.Imperial;
                exif.SetAttribute("GPSSpeed", ToExifRational(gpsInfo.Speed * (imperial ? 2.23694 : 3.6)));
                exif.SetAttribute("GPSSpeedRef", imperial ? "M" : "K");
                exif.SetAttribute("UserComment", "accuracy=" + gpsInfo.Accuracy.ToString(SharedUtils.FormatCulture));
            }
            exif.SaveAttributes();
        }

        /// <summary>
        /// Turns the picture upright as its EXIF orientation says and scales it down to maxSize on
        /// its longer side; a picture already upright and small enough is left as it is. A JPEG
        /// keeps its time, camera and position tags.
        /// </summary>
        private static void ScaleImage(string filePath, int maxSize)
        {
            if (!filePath.HasValue() || !File.Exists(filePath))
                return;
            var isJpeg = filePath.IsJpegFile();
            var exif = isJpeg ? new ExifInterface(filePath) : null;
            var rotation = ExifRotation(exif?.GetAttribute(ExifInterface.TagOrientation));

            var bounds = new BitmapFactory.Options { InJustDecodeBounds = true };
            BitmapFactory.DecodeFile(filePath, bounds);
            var longest = Math.Max(bounds.OutWidth, bounds.OutHeight);
            if (longest <= 0 || (rotation == 0 && (maxSize <= 0 || longest <= maxSize)))
                return;

            var sample = 1;
            while (maxSize > 0 && longest / (sample * 2) >= maxSize)
                sample *= 2;
            using var decoded = BitmapFactory.DecodeFile(filePath, new BitmapFactory.Options { InSampleSize = sample });
            if (decoded == null)
                return;
            var scale = maxSize > 0 ? Math.Min(1f, (float)maxSize / Math.Max(decoded.Width, decoded.Height)) : 1f;
            var matrix = new Matrix();
            matrix.PostScale(scale, scale);
            matrix.PostRotate(rotation);
            using var result = Bitmap.CreateBitmap(decoded, 0, 0, decoded.Width, decoded.Height, matrix, true);

            var kept = isJpeg ? ReadKeptExif(filePath) : null;
            using (var stream = File.Create(filePath))
                result.Compress(isJpeg ? Bitmap.CompressFormat.Jpeg : Bitmap.CompressFormat.Png, 90, stream);
            if (kept != null)
                WriteKeptExif(filePath, kept);
        }

        /// <summary>
        /// The time, camera and position tags of a JPEG, to put back after it is encoded anew.
        /// </summary>
        internal static List<(string Tag, string Value)> ReadKeptExif(string filePath)
        {
            var exif = new ExifInterface(filePath);
            return KeptExifTags.Select(t => (Tag: t, Value: exif.GetAttribute(t))).Where(t => t.Value != null).ToList();
        }

        internal static void WriteKeptExif(string filePath, List<(string Tag, string Value)> tags)
        {
            if (tags == null || tags.Count == 0)
                return;
            var exif = new ExifInterface(filePath);
            foreach (var (tag, value) in tags)
                exif.SetAttribute(tag, value);
            exif.SaveAttributes();
        }

        private static int ExifRotation(string orientation)
        {
            switch (orientation.ParseIntSafe(1))
            {
                case ExifInterface.OrientationRotate90:
                    return 90;
                case ExifInterface.OrientationRotate180:
                    return 180;
                case ExifInterface.OrientationRotate270:
                    return 270;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Degrees as EXIF degrees, minutes and seconds, e.g. -51.5 as "51/1,30/1,0/1000".
        /// </summary>
        private static string ToExifDegrees(double value)
        {
            value = Math.Abs(value);
            var degrees = (int)value;
            var minutes = (int)((value - degrees) * 60);
            var seconds = (int)Math.Round(((value - degrees) * 60 - minutes) * 60 * 1000);
            return $"{degrees}/1,{minutes}/1,{seconds}/1000";
        }

        private static string ToExifRational(double value) => $"{(long)Math.Round(value * 100)}/100";

        /// <summary>
        /// Copies the picture to the phone's shared media, where other apps see it.
        /// </summary>
        public override void CopyToGallery(IContext context, string filePath)
        {
            if (!filePath.HasValue() || !File.Exists(filePath))
                return;
            (AppConfig.FileSystem as FileSystem)?.CopyFileToMediaStore(filePath, SharedUtils.GetFileMimeType(filePath), Path.GetFileName(filePath), false);
        }

        /// <summary>
        /// Cuts the white (or transparent) margin off a drawing, keeping a small border, e.g. a
        /// signature in the middle of a wide canvas.
        /// </summary>
        public override void CropImageWhiteSpace(string path)
        {
            if (!path.HasValue() || !File.Exists(path))
                return;
            using var bitmap = SKBitmap.Decode(path);
            if (bitmap == null)
                return;
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    if (pixel.Alpha == 0 || (pixel.Red >= InkThreshold && pixel.Green >= InkThreshold && pixel.Blue >= InkThreshold))
                        continue;
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
            // Nothing drawn: the picture stays as it is.
            if (right < 0)
                return;
            var border = Math.Max(2, Math.Min(bitmap.Width, bitmap.Height) / 50);
            var crop = new SKRectI(Math.Max(0, left - border), Math.Max(0, top - border), Math.Min(bitmap.Width, right + 1 + border), Math.Min(bitmap.Height, bottom + 1 + border));
            if (crop.Width == bitmap.Width && crop.Height == bitmap.Height)
                return;
            using var cropped = new SKBitmap(crop.Width, crop.Height);
            if (!bitmap.ExtractSubset(cropped, crop))
                return;
            var format = path.IsJpegFile() ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png;
            using var data = cropped.Encode(format, 90);
            File.WriteAllBytes(path, data.ToArray());
        }

        #endregion
    }
}
