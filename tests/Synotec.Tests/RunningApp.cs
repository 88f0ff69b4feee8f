using Android.StandIn;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;
using Synotec.Stubs.Server;

namespace Synotec.Tests;

/// <summary>
/// The app started once for the tests of the "App" collection, the way the phone program starts it:
/// the backend stand-in in process on a free loopback port over a temp copy of its example data, the
/// app over the Android stand-in with its own temp data folder, launched from StartupActivity. The
/// test thread pumps the main thread's queue (its own synchronisation context is put back after).
/// </summary>
public static class RunningApp
{
    public const string LoginId = "alex@example.com";
    public const string Password = "Harbour1!";

    private static readonly object Gate = new();
    private static Microsoft.AspNetCore.Builder.WebApplication _server;
    private static string _phone;

    /// <summary>The backend's API URL the app was started with (SYNOTEC_API_URL).</summary>
    public static string ApiUrl { get; private set; }

    /// <summary>The backend's data folder (tests change the server's data there while it runs).</summary>
    public static string ServerData { get; private set; }

    /// <summary>Exceptions the app left unhandled on the main thread.</summary>
    public static List<Exception> Crashes { get; } = new();

    /// <summary>
    /// Starts the backend once, and the app on this class's data folder unless it is the one
    /// running (other tests of the collection may have switched the phone to their own app).
    /// </summary>
    public static void Start()
    {
        lock (Gate)
        {
            if (_server == null)
            {
                var root = Path.Combine(Path.GetTempPath(), "synotec-tests-" + Guid.NewGuid().ToString("N"));
                ServerData = ServerApp.SeedDataFolder(Path.Combine(root, "server"));
                _server = ServerApp.Build(ServerData, "http://127.0.0.1:0");
                _server.StartAsync().Wait();
                ApiUrl = _server.Urls.First().TrimEnd('/') + "/api/mobile/v2/";
                _phone = Path.GetFullPath(Path.Combine(root, "phone"));
            }
            if (Host.DataDirectory == _phone && Host.Activities.Count > 0)
                return;

            // Switched off first: the activities close and the process drops its user.
            Pump(Host.FinishAll);
            if (AppConfig.FileSystem != null)
                AppConfig.SetUser(null);

            Host.DataDirectory = _phone;
            Environment.SetEnvironmentVariable("SYNOTEC_DATA_DIR", Host.DataDirectory);
            // The app's home and documents folders are its own files folder, as on Android.
            var files = Android.App.Application.Context.FilesDir.AbsolutePath;
            Environment.SetEnvironmentVariable("HOME", files);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", files);
            Environment.SetEnvironmentVariable(AppConfig.ApiUrlVariable, ApiUrl);
            Environment.SetEnvironmentVariable(AppConfig.TestApiUrlVariable, null);

            Pump(() => Host.Launch(typeof(SyneLix.Activities.StartupActivity)));
        }
    }

    /// <summary>
    /// The app started and alex signed in, on the start screen (the icon board) with nothing above it.
    /// </summary>
    public static void SignedInAtStart()
    {
        Start();
        if (AppConfig.User == null)
        {
            var dialog = Host.TopDialog as Android.App.AlertDialog;
            if (dialog != null)
                Pump(() => dialog.PerformButtonClick(-1));
            var loginId = FindView<EditText>(e => e.Hint == "Login ID" && e.Visibility == ViewStates.Visible);
            if (loginId != null)
                Type(loginId, LoginId);
            Type(FindView<EditText>(e => e.Hint == "Password"), Password);
            PumpUntil(() => AppConfig.Navigation.CurrentPresenter is IconBoardPR, 30000);
        }
        Pump(() => AppConfig.Navigation.NavigateInteractionAsync(new ScreenDesignInteraction { InteractionType = InteractionType.ExitAllScreens }, "", null));
        Assert.IsType<IconBoardPR>(AppConfig.Navigation.CurrentPresenter);
        Assert.Single(Host.Activities);
    }

    /// <summary>Types into an edit box as the phone's finger and keyboard do: tap, text, the keyboard's action key.</summary>
    public static void Type(EditText edit, string text)
    {
        Pump(() => Host.Tap(edit));
        Pump(() =>
        {
            edit.Text = text;
            edit.SetSelection(edit.Text.Length);
        });
        var action = edit.ImeOptions & ImeAction.ImeMaskAction;
        Pump(() => edit.OnEditorAction(action == ImeAction.Unspecified ? ImeAction.Done : action));
    }

    /// <summary>The first view of the current activity's window that matches, depth first.</summary>
    public static T FindView<T>(Func<T, bool> match) where T : View
    {
        var stack = new Stack<View>();
        if (Host.CurrentActivity != null)
            stack.Push(Host.CurrentActivity.Window.DecorView);
        while (stack.Count > 0)
        {
            var view = stack.Pop();
            if (view is T t && match(t))
                return t;
            if (view is ViewGroup group)
                for (var i = group.ChildCount - 1; i >= 0; i--)
                    stack.Push(group.GetChildAt(i));
        }
        return null;
    }

    /// <summary>Runs a phone program command (stubs/Device) on the screen it shows now, then lets the app settle.</summary>
    public static void Phone(string command)
    {
        _ = Synotec.Stubs.Device.Program.screen.Render();
        string error = null;
        Pump(() => error = Synotec.Stubs.Device.Program.Run(command));
        Assert.Null(error);
    }

    /// <summary>The phone's number for the first entry on its screen that matches.</summary>
    internal static int Entry(Func<Synotec.Stubs.Device.Screen.Entry, bool> match)
    {
        var screen = Synotec.Stubs.Device.Program.screen.Render();
        var index = Synotec.Stubs.Device.Program.screen.Entries.ToList().FindIndex(e => match(e));
        Assert.True(index >= 0, "not on the screen:\n" + screen);
        return index + 1;
    }

    /// <summary>Opens the form from the icon board and goes forward to the page showing the question's label.</summary>
    public static FormPR OpenFormPage(string form, string label)
    {
        Pump(() => Host.Tap(FindView<Button>(b => b.Text == form)));
        var presenter = Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);
        for (var pages = 0; FindView<TextView>(v => v.Text == label) == null; pages++)
        {
            Assert.True(pages < 8, "no " + label);
            Pump(() => Host.Tap(presenter.Page.NavBar.RightBtn1.NativeView));
        }
        return presenter;
    }

    /// <summary>A finger on the (last) entry of the phone's screen showing this text.</summary>
    public static void TapShown(string text)
    {
        var line = Synotec.Stubs.Device.Program.screen.Render().Split('\n').Last(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\s*\d+ ") && l.Contains("\"" + text + "\""));
        Phone("tap " + line.Trim().Split(' ')[0]);
    }

    /// <summary>Leaves the open form without saving (Exit, then both questions), for the next test on the shared app.</summary>
    public static void ExitFormWithoutSaving()
    {
        TapShown("Exit");
        TapShown(Synotec.Common.AppStrings.Current.ExitWithoutSaving);
        TapShown(Synotec.Common.AppStrings.Current.YesExit);
    }

    /// <summary>Runs the action on the main thread, then pumps until nothing has run for half a second.</summary>
    public static void Pump(Action action = null)
    {
        OnMainThread(() =>
        {
            if (action != null)
                MainThread.Post(action);
            var limit = MainThread.UptimeMillis + 20000;
            while (RunFor(500) > 0 && MainThread.UptimeMillis < limit)
            {
            }
        });
    }

    /// <summary>Pumps until the condition holds; fails after the timeout.</summary>
    public static void PumpUntil(Func<bool> done, int timeoutMillis)
    {
        OnMainThread(() =>
        {
            var limit = MainThread.UptimeMillis + timeoutMillis;
            while (!done())
            {
                Assert.True(MainThread.UptimeMillis < limit, "timed out; crashes: " + string.Join("\n", Crashes));
                RunFor(100);
            }
            RunFor(500);
        });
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

    private static int RunFor(int millis)
    {
        var until = MainThread.UptimeMillis + millis;
        var ran = 0;
        while (true)
        {
            try
            {
                return ran + MainThread.RunFor((int)Math.Max(0, until - MainThread.UptimeMillis));
            }
            catch (Exception e)
            {
                Crashes.Add(e);
                ran++;
            }
        }
    }
}
