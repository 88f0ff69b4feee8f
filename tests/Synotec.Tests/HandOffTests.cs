using Android.App;
using Android.StandIn;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;

namespace Synotec.Tests;

/// <summary>
/// What a designed button's interaction opens: a web page inside the app and
/// the device apps the app hands off to.
/// </summary>
[Collection("App")]
public class HandOffTests
{
    private static string Run(InteractionType type, string value)
    {
        string error = "not run";
        RunningApp.Pump(() => AppConfig.Navigation.NavigateInteractionAsync(
            new ScreenDesignInteraction { InteractionType = type, InteractValue = value }, "", e => error = e));
        return error;
    }

    [Fact]
    public void AnInAppWebPageShowsTheServedPagesTitleAndAnUnreachableOneFails()
    {
        RunningApp.SignedInAtStart();
        var url = AppConfig.StripAPIFromUrl(RunningApp.ApiUrl) + "/AppRedirect/EnrollApp2Fa?sessionKey=none";
        Assert.Null(Run(InteractionType.OpenURLInApp, url));

        var page = Assert.IsType<WebDisplayPR>(AppConfig.Navigation.CurrentPresenter);
        RunningApp.PumpUntil(() => page.Title != Synotec.Common.AppStrings.Current.Loading, 15000);
        Assert.Equal(url, RunningApp.FindView<Android.Webkit.WebView>(_ => true).Url);
        // the backend stand-in's page (an expired enrolment link) gives its <title>
        Assert.Equal("Two-factor sign-in", page.Title);
        Assert.False(page.IsPageLoading);

        // a host the phone can't reach: the page can't be loaded, and the dialog goes back
        Assert.Null(Run(InteractionType.OpenURLInApp, "https://help.example.com/harbour"));
        RunningApp.PumpUntil(() => Host.TopDialog != null, 35000);
        Assert.Contains(string.Format(Synotec.Common.AppStrings.Current.WebNavigationFailed, "net::ERR_"), Synotec.Stubs.Device.Program.screen.Render());
        RunningApp.Phone("tap " + RunningApp.Entry(e => e.InDialog && e.View?.Parent is Android.Widget.AdapterView));
        Assert.Same(page, AppConfig.Navigation.CurrentPresenter);
    }

    [Fact]
    public void EmailSmsDialerAndBrowserButtonsHandOffToTheDeviceApps()
    {
        RunningApp.SignedInAtStart();
        (InteractionType Type, string Value, string Action, string Data)[] cases =
        {
            (InteractionType.CreateEmail, "ops@example.com", "android.intent.action.SENDTO", "mailto:ops@example.com"),
            (InteractionType.CreateSMS, "+64215550100", "android.intent.action.SENDTO", "smsto:+64215550100"),
            (InteractionType.Dialer, "Depot: +64 9 555 0100", "android.intent.action.DIAL", "tel:+6495550100"),
            (InteractionType.OpenWeb, "www.example.com/harbour", "android.intent.action.VIEW", "https://www.example.com/harbour"),
        };
        foreach (var c in cases)
        {
            Assert.Null(Run(c.Type, c.Value));
            var request = Host.ExternalRequests.Last();
            Assert.Equal((c.Action, c.Data), (request.Intent.Action, request.Intent.DataString));
            // the user comes back from the other app
            RunningApp.Pump(() => Host.DeliverResult(Result.Canceled, null));
            Assert.IsType<IconBoardPR>(AppConfig.Navigation.CurrentPresenter);
        }
        // a button without a number does not start the dialer
        Assert.Equal(Synotec.Common.AppStrings.Current.MissingOrInvalidPhoneNumber, Run(InteractionType.Dialer, "call the depot"));
    }
}
