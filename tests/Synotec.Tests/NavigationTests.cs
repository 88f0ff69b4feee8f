/*
 * Checks NavigationBase in the running app: opening screens by design-interaction keys, going back
 * with a queued redirect, and session expiry. Open wraps a pumped interaction and returns its
 * callback message. AssertShows checks that presenter, view page and activity agree and are
 * stacked on the expected presenter. Each test starts from the signed-in icon board, so activity
 * counts start at one.
 */
using Android.StandIn;
using SyneLix.Activities;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Presenters;

namespace Synotec.Tests;

/// <summary>
/// Navigation as the app joins it: NavigationBase with the Android Navigation over the stand-in, on
/// the example data of provider 1 after alex signed in.
/// </summary>
[Collection("App")]
public class NavigationTests
{
    /// <summary>
    /// Keys of screens in the example data; they are only passed as strings through Open.
    /// </summary>
    private static readonly Guid Home = Guid.Parse("7e1c0a00-0000-4000-8000-0000000000a1");
    private static readonly Guid SiteInspection = Guid.Parse("7e1c0a00-0000-4000-8000-0000000000a2");
    private static readonly Guid Sites = Guid.Parse("7e1c0a00-0000-4000-8000-0000000000a3");
    private static readonly Guid SiteDetails = Guid.Parse("7e1c0a00-0000-4000-8000-0000000000a4");
    private static readonly Guid SitesMap = Guid.Parse("7e1c0a00-0000-4000-8000-0000000000a5");
    /// <summary>
    /// The key value of a task in the example data, passed with the task details screen.
    /// </summary>
    private const string Task1 = "7e1c0f00-0000-4000-8000-000000000001";

    /// <summary>
    /// Evaluated on each access, so it follows whatever navigation AppConfig holds at that moment.
    /// </summary>
    private static NavigationBase Nav => AppConfig.Navigation;

    /// <summary>Runs a designed "open screen" interaction; returns the message it gave.</summary>
    private static string Open(Guid screen, string keyValue = null)
    {
        // Keeps "(no callback)" if the callback never runs, so a missing callback is not mistaken
        // for the null message a successful open gives.
        string message = "(no callback)";
        // Pumped so the asynchronous navigation and the activity launch both finish before the
        // message is read.
        RunningApp.Pump(() => Nav.NavigateInteractionAsync(
            new ScreenDesignInteraction { InteractionType = InteractionType.OpenScreen, InteractScreen = screen.ToString(), InteractValue = keyValue },
            "title", m => message = m));
        return message;
    }

    /// <summary>The presenter in front is the one mapped to the view, shown by its activity, over the one before.</summary>
    private static void AssertShows(AppView view, IPagePresenter behind)
    {
        // Single fails if the view has no mapping or several.
        var mapping = NavigationBase.ViewMappings.Single(m => m.AppView == view);
        var presenter = Nav.CurrentPresenter;
        Assert.IsType(mapping.PresenterType, presenter);
        Assert.IsType(mapping.ViewType, presenter.VPage);
        // The activity on top must hold the very presenter in front, so presenter and activity
        // stay in step.
        Assert.Same(presenter, Assert.IsAssignableFrom<ShelledActivityBase>(Host.CurrentActivity).IPresenter);
        // PrevPresenter is what links the stack; it is compared by reference.
        Assert.Same(behind, presenter.PrevPresenter);
    }

    [Fact]
    public void ScreenKeysOpenThePresenterOfTheirScreenTypeOrSayWhyNot()
    {
        RunningApp.SignedInAtStart();
        var board = Nav.CurrentPresenter;
        var cases = new (Guid Key, string KeyValue, AppView View)[]
        {
            (Home, null, AppView.IconBoard),
            (Sites, null, AppView.Listing),
            (SiteDetails, "S001", AppView.Detail),
            (SitesMap, null, AppView.Mapping),
            (SiteInspection, null, AppView.Form),
            (CommonConstants.SCREEN_SETTINGS, null, AppView.Settings),
            (CommonConstants.SCREEN_ENTRY_DRAFTS, null, AppView.SavedEntries),
            (CommonConstants.SCREEN_ENTRY_HISTORY, null, AppView.History),
            (CommonConstants.SCREEN_TASKS, null, AppView.Tasks),
            (CommonConstants.SCREEN_TASK_DETAILS, Task1, AppView.TaskDetail),
        };
        // Each opens over the one before.
        var behind = board;
        // Each pass chains onto the last: the next screen must sit over the presenter just opened.
        foreach (var (key, keyValue, view) in cases)
        {
            Assert.Null(Open(key, keyValue));
            AssertShows(view, behind);
            behind = Nav.CurrentPresenter;
        }
        // One activity per case plus the icon board: ten cases give eleven.
        Assert.Equal(cases.Length + 1, Host.Activities.Count);

        // An unknown screen key reports ScreenNotAvailable; task details with an unknown task key
        // reports TaskNoLongerAvailable.
        Assert.Equal(AppStrings.Current.ScreenNotAvailable, Open(Guid.NewGuid()));
        Assert.Equal(AppStrings.Current.TaskNoLongerAvailable, Open(CommonConstants.SCREEN_TASK_DETAILS, Guid.NewGuid().ToString()));
        // Neither failure pushes anything: the same presenter is in front and the activity count
        // is unchanged.
        Assert.Same(behind, Nav.CurrentPresenter);
        Assert.Equal(cases.Length + 1, Host.Activities.Count);
    }

    [Fact]
    public void GoingBackClosesTheTopScreenThenOpensAQueuedRedirectInItsPlace()
    {
        RunningApp.SignedInAtStart();
        var board = Nav.CurrentPresenter;
        RunningApp.Pump(() => Nav.Navigate(NavigateRequest.To(AppView.Tasks)));
        var tasks = Nav.CurrentPresenter;
        RunningApp.Pump(() => Nav.Navigate(NavigateRequest.To(AppView.Settings)));
        AssertShows(AppView.Settings, tasks);
        // Icon board, tasks and settings make three activities.
        Assert.Equal(3, Host.Activities.Count);

        // The redirect is only queued here; it opens on the next go back.
        Nav.QueueRedirect(NavigateRequest.To(AppView.History));
        Assert.True(Nav.HasRedirects);
        // Going back closes settings and opens the queued history screen in its place, over tasks.
        RunningApp.Pump(Nav.QueueGoBack);
        AssertShows(AppView.History, tasks);
        Assert.True(Nav.CurrentPresenter.IsFromRedirect);
        Assert.False(Nav.HasRedirects);
        // Settings' activity is gone and history's has taken its slot.
        Assert.Equal(new[] { typeof(IconBoardActivity), typeof(TasksActivity), typeof(HistoryActivity) }, Host.Activities.Select(a => a.GetType()));

        // Going back from the redirect shows tasks, not the settings it replaced.
        RunningApp.Pump(Nav.QueueGoBack);
        Assert.Same(tasks, Nav.CurrentPresenter);
        Assert.False(tasks.IsFromRedirect);
        Assert.Same(tasks, ((ShelledActivityBase)Host.CurrentActivity).IPresenter);
        RunningApp.Pump(Nav.QueueGoBack);
        Assert.Same(board, Nav.CurrentPresenter);
        Assert.Single(Host.Activities);
    }

    [Fact]
    public void TheSessionExpiresOnceTheProvidersTimePassesWithoutACheck()
    {
        RunningApp.SignedInAtStart();
        var provider = AppConfig.Provider;
        // Saved and put back in finally because the provider is shared with the other tests of the
        // collection.
        var saved = provider.AppSessionExpiryTicks;
        try
        {
            // With no session time set, a check never reports expiry.
            provider.AppSessionExpiryTicks = null;
            Assert.False(Nav.CheckSessionExpired());
            // Each check inside the one-second window keeps the session alive: the two 700 ms
            // waits add up to 1400 ms, yet no gap between checks exceeds a second.
            provider.AppSessionExpiryTicks = TimeSpan.FromSeconds(1).Ticks;
            Assert.False(Nav.CheckSessionExpired());
            Thread.Sleep(700);
            Assert.False(Nav.CheckSessionExpired());
            Thread.Sleep(700);
            Assert.False(Nav.CheckSessionExpired());
            Assert.NotNull(AppConfig.User);

            // 1100 ms with no check passes the one-second session time.
            Thread.Sleep(1100);
            var expired = false;
            // Pumped because the expiry signs out and navigates to the login screen.
            RunningApp.Pump(() => expired = Nav.CheckSessionExpired());
            Assert.True(expired);
            Assert.Null(AppConfig.User);
            Assert.IsType<LoginPR>(Nav.CurrentPresenter);
            // Every other activity is closed; only login remains.
            Assert.Equal(new[] { typeof(LoginActivity) }, Host.Activities.Select(a => a.GetType()));
            // an expiry is no password change: signed out without a message
            Assert.Null(Nav.CurrentPresenter.VPage.Toast.Message);
        }
        finally
        {
            provider.AppSessionExpiryTicks = saved;
        }
    }
}
