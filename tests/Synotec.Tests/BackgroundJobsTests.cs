using System.Text.Json.Nodes;
using Android.Content;
using Android.StandIn;
using Android.Widget;
using Synotec.Mobile;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using CrashLog = Synotec.Mobile.Utils.CrashLog;

namespace Synotec.Tests;

/// <summary>
/// The background jobs through the running app against the backend stand-in: a sync
/// bringing a screen added on the server and its media, a link opening a screen,
/// a notice posted on the server, a crash reaching the server as an event
/// and a support dump request. The server's data is changed while it runs.
/// </summary>
[Collection("App")]
public class BackgroundJobsTests
{
    /// <summary>
    /// Provider 1's screen folders on the server; each subfolder is one screen.
    /// </summary>
    private static string ScreensFolder => Path.Combine(RunningApp.ServerData, "providers", "1", "screens");

    /// <summary>Another app opens the link: the system hands it to the app's link activity.</summary>
    private static void OpenLink(string url)
    {
        // The intent carries ActionView with the link as its data, as the system hands it over.
        RunningApp.Pump(() => Host.Open(new Intent(Android.App.Application.Context, typeof(SyneLix.Activities.AppLinksActivity))
            .SetAction(Intent.ActionView).SetData(Android.Net.Uri.Parse(url))));
    }

    /// <summary>A screen folder on the server, as the designer publishes one.</summary>
    private static string AddScreen(string folder, Guid id, Guid key, string name, string type, string layout, params string[] mediaFiles)
    {
        // Writes screen.json with published status, version 1 and a fixed data source id, plus the
        // given layout; the caller copies any listed media into a files subfolder.
        var path = Path.Combine(ScreensFolder, folder);
        Directory.CreateDirectory(path);
        var screen = new JsonObject
        {
            ["Id"] = id, ["ScreenKey"] = key, ["Name"] = name, ["ScreenType"] = type, ["Status"] = "Published",
            ["VersionNo"] = 1, ["Icon"] = "List", ["DisplayOrder"] = 9, ["DesignerRev"] = 107,
            ["DataSourceIds"] = new JsonArray(JsonValue.Create("7e1c0d00-0000-4000-8000-000000000001")),
            ["MediaFiles"] = new JsonArray(mediaFiles.Select(f => (JsonNode)JsonValue.Create(f)).ToArray()),
        };
        File.WriteAllText(Path.Combine(path, "screen.json"), screen.ToJsonString());
        File.WriteAllText(Path.Combine(path, "layout.json"), layout);
        return path;
    }

    [Fact]
    public void CheckForUpdatesBringsANewScreenWithItsMediaAndALinkOpensIt()
    {
        var id = Guid.NewGuid();
        var key = Guid.NewGuid();
        // Reuses the Sites listing layout with its title changed, so the title text identifies the
        // new screen once it opens.
        var layout = File.ReadAllText(Path.Combine(ScreensFolder, "sites-list", "layout.json")).Replace("\"Sites\"", "\"Harbour sites\"");
        var folder = AddScreen("harbour-sites", id, key, "Harbour sites", "Listing", layout, "harbour.png");
        Directory.CreateDirectory(Path.Combine(folder, "files"));
        File.Copy(Path.Combine(ScreensFolder, "site-inspection", "files", "inspection-banner.png"), Path.Combine(folder, "files", "harbour.png"));
        try
        {
            SettingsTests.OpenSettings();
            Assert.Null(Screen.GetLatest<Screen>(key));

            // Waits until the screen is stored and its harbour.png has been downloaded into its
            // data directory.
            SettingsTests.CheckForUpdates(() => Screen.GetLatest<Screen>(key) != null
                && File.Exists(Path.Combine(Screen.GetLatest<Screen>(key).DataDirectory, "harbour.png")));

            RunningApp.SignedInAtStart();
            // The link ends in the screen key, and the app opens that screen, a listing here.
            OpenLink("https://app.example.com/open/" + key);
            Assert.IsType<ListingPR>(AppConfig.Navigation.CurrentPresenter);
            Assert.NotNull(RunningApp.FindView<TextView>(v => v.Text == "Harbour sites"));
        }
        finally
        {
            // Removed even when an assertion fails, so later tests in the collection do not
            // receive the extra screen.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ANoticePostedOnTheServerShowsUpAsANotification()
    {
        var notices = Path.Combine(RunningApp.ServerData, "providers", "1", "notifications.json");
        // Kept so the file can be restored afterwards.
        var original = File.ReadAllText(notices);
        try
        {
            SettingsTests.OpenSettings();
            var list = JsonNode.Parse(original)!.AsArray();
            // Sent is the current UTC time in round-trip format, so the notice is newer than
            // anything already seen.
            list.Add(new JsonObject { ["Title"] = "Storm warning", ["Body"] = "High winds at the harbour.", ["Sent"] = DateTime.UtcNow.ToString("o") });
            File.WriteAllText(notices, list.ToJsonString());
            // the check restarts polling: the first poll comes 15 s later
            SettingsTests.CheckForUpdates(() => Host.Notifications.Any(n => n.Title == "Storm warning" && n.Text == "High winds at the harbour."), 40000);
        }
        finally
        {
            File.WriteAllText(notices, original);
        }
    }

    [Fact]
    public void ACrashIsWrittenToTheCrashLogAndReachesTheServerAsAnEvent()
    {
        var key = Guid.NewGuid();
        // a screen of a type the app does not open: opening it throws
        var folder = AddScreen("visit-planner", Guid.NewGuid(), key, "Visit planner", "Dynamic", "{\"title\":\"Visit planner\",\"controls\":[]}");
        // The server appends each received event here, one JSON object per line.
        var events = Path.Combine(RunningApp.ServerData, "events.jsonl");
        try
        {
            SettingsTests.OpenSettings();
            SettingsTests.CheckForUpdates(() => Screen.GetLatest<Screen>(key) != null);
            RunningApp.SignedInAtStart();

            // Counting first lets the test check for exactly one new crash and then remove it from
            // the shared list.
            var crashes = RunningApp.Crashes.Count;
            OpenLink("https://app.example.com/open/" + key);
            Assert.Equal(crashes + 1, RunningApp.Crashes.Count);
            RunningApp.Crashes.RemoveAt(crashes);
            Assert.Contains("Unimplemented screen type: Dynamic", CrashLog.Read());
            // The log entry also carries the signed-in user's id and name.
            Assert.Contains("|101|Morgan,Alex}", CrashLog.Read());

            SettingsTests.OpenSettings();
            // The next check uploads the logged crash; the wait ends once an AppCrash event with
            // the same message is in the events file, and the local log is empty afterwards.
            SettingsTests.CheckForUpdates(() => File.Exists(events) && File.ReadLines(events)
                .Select(l => JsonNode.Parse(l)!)
                .Any(e => (string)e["EventType"] == "AppCrash" && ((string)e["EventData"]).Contains("Unimplemented screen type: Dynamic")));
            Assert.Null(CrashLog.Read());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ASupportDumpRequestUploadsTheAppState()
    {
        var devices = Path.Combine(RunningApp.ServerData, "providers", "1", "devices.json");
        var appState = Path.Combine(RunningApp.ServerData, "providers", "1", "appstate");
        var request = "dump-" + Guid.NewGuid().ToString("N");
        SettingsTests.OpenSettings();
        // Counts files already present, so only the three new uploads are awaited.
        var before = Directory.Exists(appState) ? Directory.GetFiles(appState).Length : 0;
        var list = JsonNode.Parse(File.ReadAllText(devices))!.AsArray();
        // Sets the request on every device entry of the signed-in user.
        foreach (var device in list.Where(d => (int)d!["UserId"] == AppConfig.User.Id))
            device!["DumpRequest"] = request;
        File.WriteAllText(devices, list.ToJsonString());

        SettingsTests.CheckForUpdates(() => Directory.Exists(appState) && Directory.GetFiles(appState).Length >= before + 3);
        var names = Directory.GetFiles(appState).Select(Path.GetFileName).ToList();
        // Uploaded names end with provider 1, the user id and the device id, then the file's own
        // name.
        var prefix = $"-1-{AppConfig.User.Id}-{AppConfig.User.DeviceIdPlain}-";
        Assert.Contains(names, n => n.EndsWith(prefix + "users.ldb"));
        Assert.Contains(names, n => n.EndsWith(prefix + "app.ldb"));
        Assert.Contains(names, n => n.EndsWith(prefix + "dirlisting.txt"));
        // The app records the request it answered.
        Assert.Equal(request, AppConfig.User.LastDumpRequest);
    }
}
