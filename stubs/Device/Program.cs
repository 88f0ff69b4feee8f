// Stand-in for the phone: Android does not run here, so this console program plays the device the app runs on,
// over the Android stand-in (stubs/Android). It does the host's part and no more: it gives the app its data folder
// and the backend URL setting, launches the launcher activity, keeps the main thread's queue running, shows the
// screen as text and turns the commands read from standard input into the user's taps, typing, drawing and back key,
// the phone's position fixes and the places its geocoder knows, what its camera sees, NFC tags held to it, the
// answers of outside apps (camera, file picker), and opens links in the app as another app would.
using System.Globalization;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Views.InputMethods;
using Android.Widget;
using SkiaSharp;

namespace Synotec.Stubs.Device
{
    static class Program
    {
        const string Usage = "commands: tap N | type N TEXT (a date picker: yyyy-MM-dd, a time picker: HH:mm) | draw N | drag N X1 Y1 X2 Y2 (fractions 0..1 of the view) | gps LAT LON [ACCURACY] | place LAT LON ADDRESS | map LAT LON | back | show | wait SECONDS | result FILE | camera FILE | link URL | nfc MIMETYPE TEXT | quit";

        /// <summary>The app is idle once this long passes with nothing run on the main thread (it works on worker threads and posts back).</summary>
        const int QuietMillis = 500;

        /// <summary>Longest wait for idle after a command (something may keep posting).</summary>
        const int SettleLimitMillis = 10000;

        internal static readonly Screen screen = new Screen();

        static int Main(string[] args)
        {
            string data = null, server = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                    data = args[++i];
                else if (args[i] == "--server" && i + 1 < args.Length)
                    server = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: Synotec.Stubs.Device [--data DIR] [--server http://127.0.0.1:PORT]");
                    return 2;
                }
            }

            Start(data, server);
            Console.Write(screen.Render());

            string line;
            while (!Host.HasExited && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line == "quit")
                    break;
                var error = Run(line);
                if (error != null)
                {
                    Console.WriteLine(error);
                    continue;
                }
                Settle();
                Console.Write(screen.Render());
            }
            return 0;
        }

        /// <summary>Switches the phone on: the app's data folder and backend setting, then the launcher activity, until idle.</summary>
        internal static void Start(string data, string server)
        {
            // Set before the app starts: its storage, and the backend setting AppConfig.Initialise reads.
            if (data != null)
                Host.DataDirectory = data;
            Environment.SetEnvironmentVariable("SYNOTEC_DATA_DIR", Host.DataDirectory);
            // On Android the home and documents folders are the app's own files folder; the app keeps its files
            // there (FileSystem.AppRoot, the crash log).
            var files = Application.Context.FilesDir.AbsolutePath;
            Environment.SetEnvironmentVariable("HOME", files);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
            if (server != null)
                Environment.SetEnvironmentVariable("SYNOTEC_API_URL", server.TrimEnd('/') + "/api/mobile/v2/");

            MainThread.Attach();
            Host.Launch(typeof(SyneLix.Activities.StartupActivity));
            Settle();
        }

        /// <summary>Carries out one command; returns what to tell the user when it can't be done, else null.</summary>
        internal static string Run(string line)
        {
            var space = line.IndexOfAny(new[] { ' ', '\t' });
            var word = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? "" : line.Substring(space + 1).TrimStart();
            switch (word)
            {
                case "show":
                    return null;
                case "back":
                    // the outside app on top closes with "canceled", else the back key goes to the app
                    if (Screen.WaitingRequest() != null)
                        Host.DeliverResult(Result.Canceled, null);
                    else
                        Host.Back();
                    return null;
                case "wait":
                    if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
                        return Usage;
                    RunFor((int)(seconds * 1000));
                    return null;
                case "tap":
                {
                    var entry = Find(rest, out var error);
                    if (entry == null)
                        return error;
                    if (entry.Marker != null)
                        MainThread.Post(() => entry.Map.ClickMarker(entry.Marker));
                    else if (entry.Map != null)
                        MainThread.Post(() => entry.Map.ClickInfoWindow());
                    else if (entry.Dialog != null && entry.Item >= 0)
                        MainThread.Post(() => entry.Dialog.PerformItemClick(entry.Item));
                    else if (entry.Dialog != null)
                        MainThread.Post(() => entry.Dialog.PerformButtonClick(entry.Button));
                    else
                        MainThread.Post(() => Host.Tap(entry.View));
                    return null;
                }
                case "type":
                {
                    var cut = rest.IndexOfAny(new[] { ' ', '\t' });
                    var entry = Find(cut < 0 ? rest : rest.Substring(0, cut), out var error);
                    if (entry == null)
                        return error;
                    var typed = cut < 0 ? "" : rest.Substring(cut + 1);
                    // a date or time picker: as a finger turns its wheels to the value
                    if (entry.View is DatePicker datePicker)
                    {
                        if (!DateTime.TryParseExact(typed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                            return "type: a date picker takes yyyy-MM-dd";
                        MainThread.Post(() => datePicker.UpdateDate(day.Year, day.Month - 1, day.Day));
                        return null;
                    }
                    if (entry.View is TimePicker timePicker)
                    {
                        if (!TimeSpan.TryParseExact(typed, "hh\\:mm", CultureInfo.InvariantCulture, out var time))
                            return "type: a time picker takes HH:mm";
                        MainThread.Post(() =>
                        {
                            timePicker.Hour = time.Hours;
                            timePicker.Minute = time.Minutes;
                        });
                        return null;
                    }
                    if (!(entry.View is EditText edit))
                        return "type: " + rest.Split(' ')[0] + " is not an edit box";
                    // a box that can't take the focus can't take the keyboard either
                    if (!edit.Enabled || !edit.Focusable || !edit.FocusableInTouchMode)
                        return "type: " + rest.Split(' ')[0] + " is read-only";
                    // as a finger and the keyboard do: tap the box, enter the text, press the keyboard's action key
                    MainThread.Post(() => Host.Tap(edit));
                    RunUntilIdle();
                    MainThread.Post(() =>
                    {
                        edit.Text = typed;
                        edit.SetSelection(edit.Text.Length);
                    });
                    RunUntilIdle();
                    var action = edit.ImeOptions & ImeAction.ImeMaskAction;
                    MainThread.Post(() => edit.OnEditorAction(action == ImeAction.Unspecified ? ImeAction.Done : action));
                    return null;
                }
                case "draw":
                {
                    // a finger drawn across the view (a signature, a sketch)
                    var entry = Find(rest, out var error);
                    if (entry == null)
                        return error;
                    if (entry.View == null)
                        return "draw: " + rest + " is not a view";
                    var view = entry.View;
                    MainThread.Post(() => Host.Drag(view, view.Width * 0.2f, view.Height * 0.7f, view.Width * 0.8f, view.Height * 0.3f));
                    return null;
                }
                case "drag":
                {
                    // a finger drawn between two chosen points (fractions of the view's width and height), e.g. a crop corner moved
                    var parts = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    var at = new float[4];
                    if (parts.Length != 5 || !Enumerable.Range(0, 4).All(i => float.TryParse(parts[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out at[i]) && at[i] >= 0 && at[i] <= 1))
                        return Usage;
                    var entry = Find(parts[0], out var error);
                    if (entry == null)
                        return error;
                    if (entry.View == null)
                        return "drag: " + parts[0] + " is not a view";
                    var view = entry.View;
                    MainThread.Post(() => Host.Drag(view, view.Width * at[0], view.Height * at[1], view.Width * at[2], view.Height * at[3]));
                    return null;
                }
                case "gps":
                {
                    // the phone's position fix, handed to whatever listens for location updates
                    var parts = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2 || parts.Length > 3
                        || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                        return Usage;
                    float accuracy = 5;
                    if (parts.Length == 3 && !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out accuracy))
                        return Usage;
                    Android.Gms.Location.LocationServices.DeliverLocation(new Android.Locations.Location("fused") { Latitude = latitude, Longitude = longitude, Accuracy = accuracy });
                    return null;
                }
                case "place":
                {
                    // a place the phone's geocoder knows from now on (address look-ups find it by its address, position look-ups when nearest)
                    var parts = rest.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                        return Usage;
                    Android.Locations.Geocoder.AddPlace(latitude, longitude, parts[2].Trim());
                    return null;
                }
                case "map":
                {
                    // a finger pressed and held on the shown map at that place (the app picks places by a long press)
                    var parts = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2 || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                        || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
                        return Usage;
                    var map = Android.Gms.Maps.GoogleMap.Current;
                    if (map == null || map.Activity != Host.CurrentActivity || Host.TopDialog != null || Screen.WaitingRequest() != null)
                        return "map: no map within reach on the screen";
                    MainThread.Post(() => map.LongClick(new Android.Gms.Maps.Model.LatLng(latitude, longitude)));
                    return null;
                }
                case "result":
                    return rest.Length == 0 ? Usage : Deliver(rest);
                case "camera":
                    return rest.Length == 0 ? Usage : Camera(rest);
                case "link":
                    // another app opens a link the app takes: the system hands it to the app's link activity
                    if (rest.Length == 0)
                        return Usage;
                    Host.Open(new Intent(Application.Context, typeof(SyneLix.Activities.AppLinksActivity))
                        .SetAction(Intent.ActionView).SetData(Android.Net.Uri.Parse(rest)));
                    return null;
                case "nfc":
                {
                    // a tag storing one NDEF record of that MIME type with the text, held to the phone
                    var cut = rest.IndexOfAny(new[] { ' ', '\t' });
                    if (cut < 0)
                        return Usage;
                    Android.Nfc.NdefRecord record;
                    try
                    {
                        record = Android.Nfc.NdefRecord.CreateMime(rest.Substring(0, cut), System.Text.Encoding.UTF8.GetBytes(rest.Substring(cut + 1)));
                    }
                    catch (ArgumentException e)
                    {
                        return "nfc: " + e.Message;
                    }
                    return Android.Nfc.NfcAdapter.HoldTag(new Android.Nfc.NdefMessage(new[] { record })) ? null : "nfc: nothing on the screen reads tags";
                }
                default:
                    return Usage;
            }
        }

        /// <summary>The entry numbered N on the last screen shown, if a finger can reach it now.</summary>
        static Screen.Entry Find(string number, out string error)
        {
            error = null;
            if (!int.TryParse(number, out var n))
                error = Usage;
            else if (n < 1 || n > screen.Entries.Count)
                error = "no " + n + " on the screen";
            else if (Screen.WaitingRequest() != null)
                error = "an outside app is on top: result FILE answers it, back cancels it";
            else if (!screen.Entries[n - 1].InDialog && Host.TopDialog != null)
                error = "a dialog is on top: tap one of its entries, or back";
            return error == null ? screen.Entries[n - 1] : null;
        }

        /// <summary>
        /// Hands the outside app's answer to the newest request waiting for one: a camera-like request that named an
        /// output (MediaStore.ExtraOutput, "output") gets the file written there, any other gets the file as the picked
        /// item (the result's data Uri).
        /// </summary>
        static string Deliver(string file)
        {
            var request = Screen.WaitingRequest();
            if (request == null)
                return "result: no outside app waits for a result";
            if (!File.Exists(file))
                return "result: no such file: " + file;
            var path = Path.GetFullPath(file);
            var data = new Intent();
            if (request.Intent.Extras?.Get("output") is Android.Net.Uri output)
            {
                try
                {
                    using (var from = File.OpenRead(path))
                    using (var to = Application.Context.ContentResolver.OpenOutputStream(output))
                        from.CopyTo(to);
                }
                catch (Exception e)
                {
                    return "result: cannot write " + output + ": " + e.Message;
                }
                data.SetData(output);
            }
            else
                data.SetData(Android.Net.Uri.FromFile(new Java.IO.File(path)));
            Host.DeliverResult(Result.Ok, data);
            return null;
        }

        /// <summary>
        /// The phone's camera sees the image in the file, held upright: a picture being taken gets it as a JPEG, else the
        /// running preview gets one NV21 frame of it (fitted into the preview size on white). Both come as the sensor,
        /// mounted turned by CameraInfo.Orientation, gives them: turned back by that much.
        /// </summary>
        static string Camera(string file)
        {
            var camera = Android.Hardware.Camera.Current;
            if (camera == null)
                return "camera: no camera is open";
            if (!File.Exists(file))
                return "camera: no such file: " + file;
            using var seen = SKBitmap.Decode(file);
            if (seen == null)
                return "camera: not an image: " + file;
            var info = new Android.Hardware.Camera.CameraInfo();
            Android.Hardware.Camera.GetCameraInfo(0, info);
            var turn = info.Orientation % 180 != 0;
            using var sensor = new SKBitmap(turn ? seen.Height : seen.Width, turn ? seen.Width : seen.Height);
            using (var canvas = new SKCanvas(sensor))
            {
                canvas.Translate(sensor.Width / 2f, sensor.Height / 2f);
                canvas.RotateDegrees(-info.Orientation);
                canvas.DrawBitmap(seen, -seen.Width / 2f, -seen.Height / 2f);
            }
            if (camera.IsTakingPicture)
            {
                using var jpeg = sensor.Encode(SKEncodedImageFormat.Jpeg, 95);
                camera.DeliverPicture(jpeg.ToArray());
                return null;
            }
            var size = camera.GetParameters().PreviewSize;
            return camera.DeliverPreviewFrame(Nv21(sensor, size.Width, size.Height)) ? null : "camera: the camera takes no picture and shows no preview";
        }

        /// <summary>The image fitted into width x height (centred on white) as an NV21 frame: the Y plane, then V,U pairs at half size.</summary>
        static byte[] Nv21(SKBitmap image, int width, int height)
        {
            using var frame = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(frame))
            {
                canvas.Clear(SKColors.White);
                var scale = Math.Min((float)width / image.Width, (float)height / image.Height);
                var w = image.Width * scale;
                var h = image.Height * scale;
                using var paint = new SKPaint { IsAntialias = true };
                using var fitted = SKImage.FromBitmap(image);
                canvas.DrawImage(fitted, SKRect.Create((width - w) / 2, (height - h) / 2, w, h), new SKSamplingOptions(SKFilterMode.Linear), paint);
            }
            var rgba = frame.GetPixelSpan();
            var nv21 = new byte[width * height * 3 / 2];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4, r = rgba[i], g = rgba[i + 1], b = rgba[i + 2];
                    nv21[y * width + x] = (byte)Math.Clamp(0.299 * r + 0.587 * g + 0.114 * b, 0, 255);
                    if ((x | y) % 2 != 0)
                        continue;
                    int c = width * height + y / 2 * width + x;
                    nv21[c] = (byte)Math.Clamp(128 + 0.5 * r - 0.4187 * g - 0.0813 * b, 0, 255);
                    nv21[c + 1] = (byte)Math.Clamp(128 - 0.1687 * r - 0.3313 * g + 0.5 * b, 0, 255);
                }
            return nv21;
        }

        /// <summary>Pumps the main thread until it stays quiet for a while.</summary>
        internal static void Settle()
        {
            var limit = MainThread.UptimeMillis + SettleLimitMillis;
            while (RunFor(QuietMillis) > 0 && MainThread.UptimeMillis < limit)
            {
            }
        }

        /// <summary>Pumps the main thread for that long; returns how many actions ran (a crash counts as one).</summary>
        static int RunFor(int millis)
        {
            var until = MainThread.UptimeMillis + millis;
            int ran = 0;
            while (true)
            {
                try
                {
                    return ran + MainThread.RunFor((int)Math.Max(0, until - MainThread.UptimeMillis));
                }
                catch (Exception e)
                {
                    Crash(e);
                    ran++;
                }
            }
        }

        static void RunUntilIdle()
        {
            while (true)
            {
                try
                {
                    MainThread.RunUntilIdle();
                    return;
                }
                catch (Exception e)
                {
                    Crash(e);
                }
            }
        }

        /// <summary>An exception the app left unhandled on the main thread: written to stderr; the rest of the queue runs on.</summary>
        static void Crash(Exception e)
        {
            Console.Out.Flush();
            Console.Error.WriteLine("crash: " + e);
        }
    }
}
