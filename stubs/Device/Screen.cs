// Part of the stand-in for the phone (see Program.cs): what the phone's screen shows, written as numbered lines.
using System.Globalization;
using System.Text;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.App;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Synotec.Stubs.Device
{
    /// <summary>
    /// The screen as text: the current activity, the visible views of its window numbered depth first (layout
    /// containers without a line of their own), the pins, routes and open popup of a map shown in it, the top dialog with its message, views, items and buttons, the toasts
    /// and notifications shown, tones played and NFC tags written since the last look, what was printed since (written to printouts/ in the data folder), and the outside app on top, if any. The numbers stay the same while nothing changes;
    /// <see cref="Entries"/> maps them back to what a finger touches.
    /// </summary>
    sealed class Screen
    {
        /// <summary>One numbered thing on screen: a view, or a dialog's list item or button.</summary>
        public sealed class Entry
        {
            public View View;
            public bool InDialog;
            public AlertDialog Dialog;
            public int Item = -1;
            public int Button;
            public GoogleMap Map;
            public Marker Marker;
        }

        readonly List<Entry> entries = new List<Entry>();
        readonly StringBuilder text = new StringBuilder();
        int toastsSeen, requestsSeen, notificationsSeen, printsSeen, tonesSeen, tagWritesSeen;

        /// <summary>What the last <see cref="Render"/> numbered, number 1 first.</summary>
        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>The newest outside app (camera, file picker...) the app waits on for a result, or null.</summary>
        public static ExternalRequest WaitingRequest() => Host.ExternalRequests.LastOrDefault(r => r.ForResult && !r.Completed);

        public string Render()
        {
            entries.Clear();
            text.Clear();
            var activity = Host.CurrentActivity;
            text.AppendLine(Host.HasExited ? "== (the app has exited) ==" : "== " + (activity == null ? "(no activity)" : Kind(activity)) + " ==");
            if (activity != null)
                Walk(activity.Window.DecorView, 0, false);
            var map = GoogleMap.Current;
            if (activity != null && map != null && map.Activity == activity)
                MapLines(map);
            var dialog = Host.TopDialog;
            if (dialog != null)
                DialogLines(dialog);
            var toasts = Host.Toasts;
            for (int i = toastsSeen; i < toasts.Count; i++)
                Line(null, 0, "toast " + Quote(toasts[i]));
            toastsSeen = toasts.Count;
            var notifications = Host.Notifications;
            for (int i = notificationsSeen; i < notifications.Count; i++)
                Line(null, 0, "notification " + Quote(notifications[i].Title) + " " + Quote(notifications[i].Text));
            notificationsSeen = notifications.Count;
            var tones = Android.Media.ToneGenerator.Played;
            for (int i = tonesSeen; i < tones.Count; i++)
                Line(null, 0, "sound: tone " + tones[i]);
            tonesSeen = tones.Count;
            var tagWrites = Android.Nfc.NfcAdapter.TagWrites;
            for (int i = tagWritesSeen; i < tagWrites.Count; i++)
                Line(null, 0, "nfc tag " + tagWrites[i]);
            tagWritesSeen = tagWrites.Count;
            var requests = Host.ExternalRequests;
            for (int i = requestsSeen; i < requests.Count; i++)
                if (!requests[i].ForResult)
                    Line(null, 0, "outside app: " + requests[i].Intent);
            requestsSeen = requests.Count;
            var prints = Android.Print.PrintManager.Jobs;
            for (int i = printsSeen; i < prints.Count; i++)
                Line(null, 0, "printed " + Quote(prints[i].Name) + ": " + PrintOut(prints[i], i + 1));
            printsSeen = prints.Count;
            var waiting = WaitingRequest();
            if (waiting != null)
                Line(null, 0, "outside app on top, waiting for its result: " + waiting.Intent
                    + (waiting.Intent.Extras?.Get("output") is Android.Net.Uri output ? " output=" + output : "")
                    + " (result FILE answers, back cancels)");
            return text.ToString();
        }

        /// <summary>The phone's printer: the printed page goes to printouts/ in the data folder; returns where.</summary>
        static string PrintOut(Android.Print.PrintJob job, int number)
        {
            var folder = Path.Combine(Host.DataDirectory, "printouts");
            Directory.CreateDirectory(folder);
            var name = string.Concat((job.Name ?? "").Select(c => char.IsLetterOrDigit(c) ? c : '-'));
            var path = Path.Combine(folder, number + "-" + name + ".html");
            File.WriteAllText(path, job.Document?.Html ?? job.Document?.Url ?? "");
            return path;
        }

        void Walk(View v, int depth, bool inDialog)
        {
            if (v.Visibility != ViewStates.Visible)
                return;
            switch (v)
            {
                case AbsSpinner spinner:
                    var selected = spinner.SelectedView == null ? "" : string.Join(" | ", Texts(spinner.SelectedView));
                    Add(v, depth, inDialog, Kind(v) + " " + Quote(selected.Length > 0 ? selected : spinner.SelectedItem?.ToString() ?? ""));
                    return;
                case AdapterView list:
                    for (int i = 0; i < list.ChildCount; i++)
                        if (list.GetChildAt(i).Visibility == ViewStates.Visible)
                            Add(list.GetChildAt(i), depth, inDialog, "row " + Quote(string.Join(" | ", Texts(list.GetChildAt(i)))));
                    return;
                case DatePicker date:
                    Add(v, depth, inDialog, Kind(v) + " " + date.DateTime.ToString("yyyy-MM-dd"));
                    return;
                case TimePicker time:
                    Add(v, depth, inDialog, Kind(v) + " " + time.Hour.ToString("00") + ":" + time.Minute.ToString("00"));
                    return;
                case ViewGroup group:
                    var shown = new List<View>();
                    for (int i = 0; i < group.ChildCount; i++)
                        if (group.GetChildAt(i).Visibility == ViewStates.Visible)
                            shown.Add(group.GetChildAt(i));
                    if (group.Clickable)
                        Add(v, depth, inDialog, Kind(v) + " (tappable)");
                    foreach (var child in shown)
                        Walk(child, group.Clickable || shown.Count > 1 ? depth + 1 : depth, inDialog);
                    return;
            }
            Add(v, depth, inDialog, Describe(v));
        }

        /// <summary>A leaf view's kind and its text (or hint, when empty), checked state or image mark.</summary>
        static string Describe(View v)
        {
            switch (v)
            {
                case CompoundButton check:
                    return Kind(v) + (check.Checked ? " [x] " : " [ ] ") + Quote(check.Text);
                case TextView label:
                    return Kind(v) + " " + Quote(label.Text) + (label.Text.Length == 0 && !string.IsNullOrEmpty(label.Hint) ? " hint " + Quote(label.Hint) : "")
                        + (v is EditText && v.Enabled && !(v.Focusable && v.FocusableInTouchMode) ? " (read-only)" : "");
                case ImageView image:
                    return Kind(v) + " [image]" + (string.IsNullOrEmpty(image.ContentDescription) ? "" : " " + Quote(image.ContentDescription));
            }
            return Kind(v);
        }

        /// <summary>The map the app shows in this activity: its markers (tap: a finger on the pin), the lines drawn on it and the open info window (tap: a finger on the popup).</summary>
        void MapLines(GoogleMap map)
        {
            foreach (var marker in map.Markers)
                Line(new Entry { Map = map, Marker = marker }, 0, "pin " + Quote(marker.Title) + (marker.Snippet == null ? "" : " " + Quote(marker.Snippet))
                    + " at " + Place(marker.Position));
            foreach (var line in map.Polylines.Where(l => l.Points.Count > 0))
                Line(null, 0, "route " + line.Points.Count + " points from " + Place(line.Points[0]) + " to " + Place(line.Points[line.Points.Count - 1]));
            var open = map.Markers.FirstOrDefault(m => m.IsInfoWindowShown);
            if (open != null)
                Line(new Entry { Map = map }, 0, "popup " + Quote(map.InfoWindow == null ? open.Title + (open.Snippet == null ? "" : " | " + open.Snippet) : string.Join(" | ", Texts(map.InfoWindow))));
        }

        static string Place(LatLng p) => p.Latitude.ToString("0.####", CultureInfo.InvariantCulture) + ", " + p.Longitude.ToString("0.####", CultureInfo.InvariantCulture);

        void DialogLines(Dialog dialog)
        {
            Line(null, 0, "-- " + Kind(dialog) + (string.IsNullOrEmpty(dialog.Title) ? "" : " " + Quote(dialog.Title)) + " --");
            var alert = dialog as AlertDialog;
            if (!string.IsNullOrEmpty(alert?.Message))
                Line(null, 0, Quote(alert.Message));
            if (dialog is ProgressDialog progress && !progress.Indeterminate)
                Line(null, 0, "progress " + progress.Progress + "/" + progress.Max);
            var view = alert?.View ?? dialog.ContentView;
            if (view != null)
                Walk(view, 0, true);
            if (alert == null)
                return;
            for (int i = 0; i < (alert.Items?.Length ?? 0); i++)
                Line(new Entry { Dialog = alert, Item = i, InDialog = true }, 0,
                    "item " + (alert.CheckedItems == null ? "" : alert.CheckedItems[i] ? "[x] " : "[ ] ") + Quote(alert.Items[i]));
            foreach (var which in new[] { -1, -2, -3 })
                if (alert.ButtonTexts.TryGetValue(which, out var label))
                    Line(new Entry { Dialog = alert, Button = which, InDialog = true }, 0, "button " + Quote(label));
        }

        void Add(View v, int depth, bool inDialog, string line)
        {
            Line(new Entry { View = v, InDialog = inDialog }, depth, line + (v.Enabled ? "" : " (disabled)"));
        }

        /// <summary>Writes a line, numbered when it is an entry, indented by depth.</summary>
        void Line(Entry entry, int depth, string line)
        {
            if (entry != null)
                entries.Add(entry);
            text.Append(entry == null ? "    " : entries.Count.ToString().PadLeft(3) + " ").Append(' ', 2 * depth).AppendLine(line);
        }

        /// <summary>The texts of the visible text views under a view (a list row, a spinner's selection), depth first.</summary>
        static IEnumerable<string> Texts(View v)
        {
            if (v.Visibility != ViewStates.Visible)
                yield break;
            if (v is TextView t && t.Text.Length > 0)
                yield return t.Text;
            if (v is ViewGroup g)
                for (int i = 0; i < g.ChildCount; i++)
                    foreach (var s in Texts(g.GetChildAt(i)))
                        yield return s;
        }

        static string Kind(object o)
        {
            var name = o.GetType().Name;
            var tick = name.IndexOf('`');
            return tick < 0 ? name : name.Substring(0, tick);
        }

        static string Quote(string s) => "\"" + (s ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n") + "\"";
    }
}
