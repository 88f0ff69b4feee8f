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
/// A fresh phone (its own data folder) against a fresh backend stand-in (its own copy of the
/// example data), driven with the phone program's commands (stubs/Device): "type N text",
/// "tap N", "back". Entries are found by the text or hint the screen shows. The test thread pumps
/// the main thread's queue; its own synchronisation context is put back after each step.
/// </summary>
public sealed class Phone : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "synotec-app-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _requests = new();
    private WebApplication _server;

    public Phone()
    {
        ServerData = ServerApp.SeedDataFolder(Path.Combine(_root, "server"));
        _server = ServerApp.Build(ServerData, "http://127.0.0.1:0");
        _server.Use(async (context, next) =>
        {
            lock (_requests)
            {
                _requests.Add(context.Request.Method + " " + context.Request.Path.Value!.Replace(ServerApp.ApiBase + "/", ""));
            }
            await next(context);
        });
        _server.StartAsync().Wait();
        Site = _server.Urls.First().TrimEnd('/');
        SwitchOff();
        OnMainThread(() => Program.Start(Path.Combine(_root, "phone"), Site));
    }

    public string ServerData { get; }

    /// <summary>The requests the server got, oldest first: method and path (under the API without its base).</summary>
    public IReadOnlyList<string> Requests
    {
        get
        {
            lock (_requests)
            {
                return _requests.ToList();
            }
        }
    }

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
        string error = null;
        OnMainThread(() =>
        {
            error = Program.Run(command);
            Program.Settle();
        });
        Assert.Null(error);
        return this;
    }

    /// <summary>Types into the box showing that text or hint, then the keyboard's done key.</summary>
    public Phone Type(string box, string text) => Do($"type {{{box}}} {text}");

    public Phone Tap(string text) => Do($"tap {{{text}}}");

    /// <summary>Pumps until the condition holds (the app works on worker threads).</summary>
    public void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            OnMainThread(Program.Settle);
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
            _server.StopAsync().Wait();
        }
        OnMainThread(() => Program.Start(Path.Combine(_root, "phone"), Site));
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
        _server.StopAsync().Wait();
        _server.DisposeAsync().AsTask().Wait();
        Directory.Delete(_root, true);
    }

    /// <summary>Closes every activity and drops what the process held (signed-in user, open databases).</summary>
    private static void SwitchOff()
    {
        OnMainThread(() =>
        {
            Host.FinishAll();
            Program.Settle();
        });
        if (AppConfig.FileSystem != null)
        {
            AppConfig.SetUser(null);
        }
    }

    private static void OnMainThread(Action body)
    {
        var saved = SynchronizationContext.Current;
        MainThread.Attach();
        try
        {
            body();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(saved);
        }
    }
}
