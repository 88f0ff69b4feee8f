using Android.App;
using Android.StandIn;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;

namespace Synotec.Tests;

/// <summary>
/// What a designed button's interaction opens (issue 11): a web page inside the app (job 17) and
/// the device apps the app hands off to (job 26).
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
    public void AnInAppWebPageShowsItsAddressAndTitle()
    {
        RunningApp.SignedInAtStart();
        Assert.Null(Run(InteractionType.OpenURLInApp, "https://help.example.com/harbour"));

        var page = Assert.IsType<WebDisplayPR>(AppConfig.Navigation.CurrentPresenter);
        var web = RunningApp.FindView<Android.Webkit.WebView>(_ => true);
        Assert.Equal("https://help.example.com/harbour", web.Url);
        // the stand-in's page title is its address
        Assert.Equal(web.Title, page.Title);
        Assert.False(page.IsPageLoading);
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
