using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Widget;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Workers;

namespace Synotec.Tests;

/// <summary>
/// Settings through the running app: the password change under the provider's
/// policy, logging out, and the session time the server sets; a sign-out forced by a sync.
/// </summary>
[Collection("App")]
public class SettingsTests
{
    /// <summary>The signed-in user on the Settings screen.</summary>
    internal static void OpenSettings()
    {
        RunningApp.SignedInAtStart();
        RunningApp.Pump(() => AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.Settings)));
        Assert.IsType<SettingsPR>(AppConfig.Navigation.CurrentPresenter);
    }

    internal static void Tap(string buttonText)
    {
        var button = RunningApp.FindView<Button>(b => b.Text == buttonText);
        Assert.NotNull(button);
        RunningApp.Pump(() => Host.Tap(button));
    }

    /// <summary>Settings' "Check for updates", waited for until the sync is over and the condition holds.</summary>
    internal static void CheckForUpdates(Func<bool> until, int timeoutMillis = 30000)
    {
        Tap("Check for updates");
        RunningApp.PumpUntil(() => !TransferWorker.IsRunning && until(), timeoutMillis);
    }

    /// <summary>Types the new password twice and taps Change password; returns the message the user gets.</summary>
    private static string ChangePassword(string password, string confirmation)
    {
        RunningApp.Type(RunningApp.FindView<EditText>(e => e.Hint == "Password"), password);
        RunningApp.Type(RunningApp.FindView<EditText>(e => e.Hint == "Confirm password"), confirmation);
        var shown = Host.Toasts.Count;
        Tap("Change password");
        RunningApp.PumpUntil(() => Host.Toasts.Count > shown, 20000);
        return Host.Toasts.Last();
    }

    [Fact]
    public void APasswordChangeGetsThePolicysMessageUntilItPasses()
    {
        OpenSettings();
        var t = AppStrings.Current;
        try
        {
            Assert.Equal(t.PasswordsMustMatch, ChangePassword("Harbour22!", "Harbour23!"));
            Assert.Equal(string.Format(t.PasswordMinLength, 8), ChangePassword("abc", "abc"));
            Assert.Equal(t.PasswordReuse, ChangePassword(RunningApp.Password, RunningApp.Password));
            Assert.Equal(t.SavedChangePassword, ChangePassword("Harbour22!", "Harbour22!"));
        }
        finally
        {
            // back to the password the other tests sign in with
            Assert.Equal(t.SavedChangePassword, ChangePassword(RunningApp.Password, RunningApp.Password));
        }
    }

    [Fact]
    public void LogOutReturnsToTheLoginScreen()
    {
        OpenSettings();
        Tap("Log out");

        Assert.Null(AppConfig.User);
        Assert.IsType<LoginPR>(AppConfig.Navigation.CurrentPresenter);
        Assert.Equal(new[] { typeof(SyneLix.Activities.LoginActivity) }, Host.Activities.Select(a => a.GetType()));
    }

    [Fact]
    public void TheSessionTimeSetOnTheServerSignsOutAnIdleUser()
    {
        RunningApp.Start();
        var providerFile = Path.Combine(RunningApp.ServerData, "providers", "1", "provider.json");
        var original = File.ReadAllText(providerFile);
        var provider = JsonNode.Parse(original)!;
        provider["AppSessionExpiryTicks"] = TimeSpan.FromSeconds(5).Ticks;
        try
        {
            OpenSettings();
            File.WriteAllText(providerFile, provider.ToJsonString());
            CheckForUpdates(() => AppConfig.Provider.AppSessionExpiryTicks == TimeSpan.FromSeconds(5).Ticks);

            // a tap inside the session time goes on
            Tap("Check for updates");
            RunningApp.PumpUntil(() => !TransferWorker.IsRunning, 30000);
            Assert.NotNull(AppConfig.User);

            Thread.Sleep(5500);
            var shown = Host.Toasts.Count;
            Tap("Check for updates");
            Assert.Null(AppConfig.User);
            Assert.IsType<LoginPR>(AppConfig.Navigation.CurrentPresenter);
            // an expiry is no password change: no message
            Assert.Equal(shown, Host.Toasts.Count);
        }
        finally
        {
            File.WriteAllText(providerFile, original);
        }
        // signing in again takes the provider without a session time
        RunningApp.SignedInAtStart();
        Assert.Null(AppConfig.Provider.AppSessionExpiryTicks);
    }

    [Fact]
    public void ASyncRefusedForTheDevicesOSVersionSignsOutWithThatMessage()
    {
        OpenSettings();
        var serverFile = Path.Combine(RunningApp.ServerData, "server.json");
        var original = File.ReadAllText(serverFile);
        var settings = JsonNode.Parse(original)!;
        settings["MinOSVersions"] = new JsonObject { ["Android"] = "99" };
        try
        {
            File.WriteAllText(serverFile, settings.ToJsonString());
            CheckForUpdates(() => AppConfig.User == null);
            Assert.IsType<LoginPR>(AppConfig.Navigation.CurrentPresenter);
            // the login screen shows why once it is up
            RunningApp.PumpUntil(() => Host.Toasts.LastOrDefault() == string.Format(AppStrings.Current.OsVersionTooLow, "99"), 10000);
        }
        finally
        {
            File.WriteAllText(serverFile, original);
        }
        RunningApp.SignedInAtStart();
    }

    [Fact]
    public void ASecondTapOnACheckBoxWithinHalfASecondIsDroppedAndTheBoxShowsTheStoredSetting()
    {
        OpenSettings();
        var page = Assert.IsType<SettingsVPage>(AppConfig.Navigation.CurrentVView);
        var box = Assert.IsAssignableFrom<CheckBox>(page.RememberAnswers.NativeView);
        var stored = AppConfig.User.RememberAnswers;
        Assert.Equal(stored, box.Checked);
        try
        {
            // a double tap: the first tap changes the setting, the second comes too soon
            RunningApp.Pump(() =>
            {
                Host.Tap(box);
                Host.Tap(box);
            });
            Assert.Equal(!stored, AppConfig.User.RememberAnswers);
            Assert.Equal(!stored, page.RememberAnswers.IsChecked);
            Assert.Equal(!stored, box.Checked);
        }
        finally
        {
            // a tap more than half a second later sets it back
            if (AppConfig.User.RememberAnswers != stored)
                RunningApp.Pump(() => Host.Tap(box));
        }
        Assert.Equal(stored, AppConfig.User.RememberAnswers);
    }
}
