using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Android.StandIn;
using Android.Widget;
using Microsoft.AspNetCore.Builder;
using Synotec.Mobile;
using Program = Synotec.Stubs.Device.Program;
using ServerApp = Synotec.Stubs.Server.ServerApp;

namespace Synotec.Tests;

/// <summary>
/// Tests that start the app: it keeps static state (AppConfig, the Android stand-in's main thread
/// and activity stack), so they run one at a time.
/// </summary>
[CollectionDefinition("App", DisableParallelization = true)]
public sealed class AppCollection
{
}

/// <summary>
/// A fresh phone (its own data folder) against a fresh backend stand-in (its own copy of the
/// example data), driven with the phone program's commands (stubs/Device): "type N text",
/// "tap N", "back". Entries are found by the text or hint the screen shows.
/// </summary>
public sealed class Phone : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "synotec-app-" + Guid.NewGuid().ToString("N"));
    private WebApplication _server;

    public Phone()
    {
        ServerData = ServerApp.SeedDataFolder(Path.Combine(_root, "server"));
        _server = ServerApp.Build(ServerData, "http://127.0.0.1:0");
        // off this thread: once it is the app's UI thread, its SynchronizationContext waits for the pump
        System.Threading.Tasks.Task.Run(() => _server.StartAsync()).Wait();
        Site = _server.Urls.First().TrimEnd('/');
        SwitchOff();
        Program.Start(Path.Combine(_root, "phone"), Site);
    }

    public string ServerData { get; }

    public string Site { get; }

    /// <summary>The current activity's class name.</summary>
    public string Activity => Host.CurrentActivity?.GetType().Name;

    /// <summary>The screen as the phone prints it.</summary>
    public string Screen => Program.screen.Render();

    public string LastToast => Host.Toasts.LastOrDefault();

    /// <summary>Runs a phone command ({Name} is the number of the entry showing that text) and waits until the app is idle.</summary>
    public Phone Do(string command)
    {
        command = Regex.Replace(command, @"\{([^}]+)\}", m => Number(m.Groups[1].Value).ToString());
        MainThread.Attach();
        Assert.Null(Program.Run(command));
        Program.Settle();
        return this;
    }

    /// <summary>Types into the box showing that text or hint, then the keyboard's done key.</summary>
    public Phone Type(string box, string text) => Do($"type {{{box}}} {text}");

    public Phone Tap(string text) => Do($"tap {{{text}}}");

    /// <summary>Pumps until the condition holds (the app works on worker threads).</summary>
    public void WaitFor(Func<bool> done)
    {
        MainThread.Attach();
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            Program.Settle();
        }
        Assert.True(done(), "still waiting; the screen:\n" + Screen);
    }

    /// <summary>The number of the (last) entry whose text or hint is exactly this.</summary>
    public int Number(string text)
    {
        var lines = Screen.Split('\n');
        var entries = Program.screen.Entries;
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            if ((entries[i].View as TextView)?.Hint == text)
            {
                return i + 1;
            }
        }
        // the last one: a dialog's entries come after the screen's
        var line = lines.LastOrDefault(l => Regex.IsMatch(l, @"^\s*\d+ ") && l.Contains("\"" + text + "\""));
        Assert.True(line != null, $"no \"{text}\" on the screen:\n" + string.Join("\n", lines));
        return int.Parse(line.Trim().Split(' ')[0]);
    }

    /// <summary>The process ends and starts again on the same data folder (online or not).</summary>
    public void Restart(bool online = true)
    {
        SwitchOff();
        if (!online)
        {
            System.Threading.Tasks.Task.Run(() => _server.StopAsync()).Wait();
        }
        Program.Start(Path.Combine(_root, "phone"), Site);
    }

    public void EditServer(string relativePath, Action<JsonObject> edit)
    {
        var path = Path.Combine(ServerData, relativePath);
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        edit(json);
        File.WriteAllText(path, json.ToJsonString());
    }

    public void Dispose()
    {
        SwitchOff();
        System.Threading.Tasks.Task.Run(async () =>
        {
            await _server.StopAsync();
            await _server.DisposeAsync();
        }).Wait();
        Directory.Delete(_root, true);
    }

    /// <summary>Closes every activity and drops what the process held (signed-in user, open databases).</summary>
    private static void SwitchOff()
    {
        MainThread.Attach();
        Host.FinishAll();
        Program.Settle();
        if (AppConfig.FileSystem != null)
        {
            AppConfig.SetUser(null);
        }
    }
}
