/*
 * Drives the running app through the tasks map and a form's map capture. Each test starts from the
 * signed-in icon board and reaches the map by tapping buttons found by their text. Pins and the
 * map are then tapped through the phone program's commands, whose entry numbers come from the
 * rendered screen. Results are checked on presenters, map markers and polylines, the screen text,
 * external requests and the form widget's answer.
 */
using Android.Gms.Maps;
using Android.StandIn;
using Android.Widget;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Presenters.FormWidgets;
using Program = Synotec.Stubs.Device.Program;

namespace Synotec.Tests;

/// <summary>
/// The maps through the phone program's commands: a route from the phone's last
/// fix to a pin, asked of the server's maprouting, and a place picked on the map as a form answer.
/// </summary>
[Collection("App")]
public class MapTests
{
    [Fact]
    public void TheRouteButtonAsksTheServerForTheWayFromTheLastFixToThePinAndDrawsIt()
    {
        RunningApp.SignedInAtStart();
        // The last fix is set before the map opens; the route starts from this position, as the
        // "from -36.8427, 174.766" line checked below shows.
        AppConfig.Geo.SetLastPosition(new GeoPosition { Latitude = -36.8427, Longitude = 174.766, Accuracy = 4 });
        RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == "Tasks")));
        RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == AppStrings.Current.Map)));
        Assert.IsType<MapDisplayPR>(AppConfig.Navigation.CurrentPresenter);
        // The pin is picked by its exact coordinates; Single fails the test if no marker, or more
        // than one, sits there.
        var pin = GoogleMap.Current.Markers.Single(m => m.Position.Latitude == -36.83 && m.Position.Longitude == 174.795);
        // The tap goes through the marker's numbered entry on the phone's screen, the same command
        // path a user's tap takes.
        RunningApp.Phone("tap " + RunningApp.Entry(e => e.Marker == pin));
        // asked twice: the second route replaces the first
        for (var i = 0; i < 2; i++)
        {
            RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == AppStrings.Current.Route)));
            // Waits up to 15000 ms for exactly one polyline and no dialog on top; on the second
            // pass a count of one shows the new route replaced the old one instead of adding to
            // it.
            RunningApp.PumpUntil(() => GoogleMap.Current.Polylines.Count == 1 && Host.TopDialog == null, 15000);
        }

        // the great circle from the fix to the pin, 2.94 km, a waypoint about every kilometre
        var screen = Program.screen.Render();
        Assert.Contains("route 4 points from -36.8427, 174.766 to -36.83, 174.795", screen);
        Assert.Contains("\"2.94 km\"", screen);
        // Counting first lets Skip isolate what Navigate sends; Assert.Single then fails on none
        // or more than one request.
        var requests = Host.ExternalRequests.Count;
        RunningApp.Phone("tap " + RunningApp.Entry(e => (e.View as Button)?.Text == AppStrings.Current.Navigate));
        // The intent gives only the pin's coordinates as the destination, with no start point.
        Assert.Equal("http://maps.google.com/maps?daddr=-36.83,174.795", Assert.Single(Host.ExternalRequests.Skip(requests)).Intent.Data.ToString());
    }

    [Fact]
    public void EachPinOfTheTasksMapOpensItsOwnPopup()
    {
        RunningApp.SignedInAtStart();
        RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == "Tasks")));
        RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == AppStrings.Current.Map)));
        // A pin other than the one the route test uses, so this checks that each marker is tied to
        // its own popup.
        var second = GoogleMap.Current.Markers.Single(m => m.Position.Latitude == -36.8425 && m.Position.Longitude == 174.768);
        RunningApp.Phone("tap " + RunningApp.Entry(e => e.Marker == second));
        Assert.Contains("popup \"99 Quay Street, Auckland | Due by", Program.screen.Render());
    }

    [Fact]
    public void ThePlacePressedOnTheMapIsThePositionAnswer()
    {
        RunningApp.SignedInAtStart();
        var form = RunningApp.OpenFormPage("Asset survey", "Position");
        // The location button of the form's position question opens map capture.
        RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == AppStrings.Current.GetMapLocation)));
        Assert.IsType<MapCapturePR>(AppConfig.Navigation.CurrentPresenter);

        // A press on the map at these coordinates; the pin with an empty title on the rendered
        // screen shows where it landed.
        RunningApp.Phone("map -36.85 174.77");
        Assert.Contains("pin \"\" at -36.85, 174.77", Program.screen.Render());
        // Back returns to the form, which must now hold the picked position.
        RunningApp.Pump(Host.Back);
        var widget = form.CurrentWidgets.OfType<GeoPointWidgetPR>().Single();
        Assert.Equal((-36.85, 174.77, 5.0), (widget.Position.Latitude, widget.Position.Longitude, widget.Position.Accuracy));
        // StartsWith allows the answer text to carry more after the coordinates.
        Assert.StartsWith("-36.85 174.77", widget.Model.AnswerText);
        // Back returned to the same form presenter instance, not a new one.
        Assert.Same(form, AppConfig.Navigation.CurrentPresenter);
    }
}
