/*
 * Runs form widgets end to end in the shared app. The constructor writes a three-page form into
 * the server's screen folder and checks for updates until the app holds that screen. It then opens
 * the form by link and asserts that a form is showing. Each test steps forward with Next, waits on
 * a condition, and reads answers from the form instance's root element. Dispose leaves the form
 * unsaved and removes the folder.
 */
using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Widget;
using SkiaSharp;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Presenters.FormWidgets;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace Synotec.Tests;

/// <summary>
/// Form widgets on a form of their own published on the backend stand-in: a QR code
/// question without colour attributes (page 1), an on-load REST question asking the stand-in's
/// maprouting (page 2) and one asking a port nobody listens on (page 3), opened by a link through
/// the phone program.
/// </summary>
[Collection("App")]
public sealed class FormWidgetsTests : IDisposable
{
    /// <summary>
    /// A fresh key for each test instance, so the update check can only pass once this test's own
    /// screen has arrived.
    /// </summary>
    private readonly Guid _key = Guid.NewGuid();
    private readonly string _folder;

    public FormWidgetsTests()
    {
        RunningApp.SignedInAtStart();
        // The folder sits under provider 1's screens, and its name matches the data id in the
        // layout.
        _folder = Directory.CreateDirectory(Path.Combine(RunningApp.ServerData, "providers", "1", "screens", "widget-check")).FullName;
        // If construction throws, Dispose is never called, so the catch deletes the folder itself
        // before rethrowing.
        try
        {
            Publish();
            SettingsTests.OpenSettings();
            SettingsTests.CheckForUpdates(() => Screen.GetLatest<Screen>(_key) != null);
            // Called again after the settings round trip, so the link is given from the start
            // state.
            RunningApp.SignedInAtStart();
            RunningApp.Phone("link https://app.example.com/open/" + _key);
            // The link must land on a form presenter, or every test would fail later with less
            // clear errors.
            Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);
        }
        catch
        {
            Directory.Delete(_folder, true);
            throw;
        }
    }

    /// <summary>The form's screen folder on the server, as the designer publishes one (the route asked as alex).</summary>
    private void Publish()
    {
        // Published status, version 1 and designer rev 107 match the version and rev on the
        // layout's data element.
        var screen = new JsonObject
        {
            ["Id"] = Guid.NewGuid(), ["ScreenKey"] = _key, ["Name"] = "Widget check", ["ScreenType"] = "Form",
            ["Status"] = "Published", ["VersionNo"] = 1, ["Icon"] = "Form", ["DisplayOrder"] = 9, ["DesignerRev"] = 107,
        };
        File.WriteAllText(Path.Combine(_folder, "screen.json"), screen.ToJsonString());
        File.WriteAllText(Path.Combine(_folder, "config.json"), "{}");
        // The URL goes into an XML attribute, so its ampersands are written as &amp; and the
        // access key is escaped before it is added.
        var url = RunningApp.ApiUrl + "maprouting?accessKey=" + Uri.EscapeDataString(ServiceAccess.MakeAccessKey(1))
            + "&amp;sourceGeoString=-36.8427,174.766&amp;destinationGeoString=-36.85,174.77&amp;routeType=CarShortest";
        // The $$$ raw string lets {{{url}}} interpolate while the JSON's single braces stay
        // literal. The restRequest attribute is single-quoted because the JSON inside it uses
        // double quotes.
        File.WriteAllText(Path.Combine(_folder, "layout.xml"), $$$"""
            <h:html xmlns="http://www.w3.org/2002/xforms" xmlns:h="http://www.w3.org/1999/xhtml" xmlns:jr="http://openrosa.org/javarosa">
              <h:head>
                <h:title>Widget check</h:title>
                <model>
                  <instance>
                    <data id="widget-check" version="1" rev="107"><code>A-1042</code><route/><unreached/><meta><instanceID/></meta></data>
                  </instance>
                  <bind nodeset="/data/code" type="binary"/>
                  <bind nodeset="/data/route" type="string"/>
                  <bind nodeset="/data/unreached" type="string"/>
                  <bind nodeset="/data/meta/instanceID" type="string" readonly="true()" jr:preload="uid"/>
                </model>
              </h:head>
              <h:body>
                <upload ref="/data/code" mediatype="image/*" appearance="qr"><label>Asset code</label></upload>
                <input ref="/data/route" appearance="rest" restRequest='{"url":"{{{url}}}","verb":"GET","format":"Json","body":"","message":{"eng":""}}'><label>Route</label></input>
                <input ref="/data/unreached" appearance="rest" restRequest='{"url":"http://127.0.0.1:1/nothing","verb":"GET","format":"Json","body":"","message":{"eng":""}}'><label>Unreached</label></input>
              </h:body>
            </h:html>
            """);
    }

    public void Dispose()
    {
        try
        {
            // the form is left without saving, for the next test on the shared app
            RunningApp.ExitFormWithoutSaving();
        }
        finally
        {
            // Runs in finally, so the folder is removed even if leaving the form throws.
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void AQrQuestionWithoutColoursShowsItsAnswerBlackOnWhite()
    {
        Next(() => RunningApp.FindView<TextView>(v => v.Text == "Asset code") != null);

        // Exactly one QR widget must be on the page. Its BinaryPath is the rendered image file.
        var path = Form.CurrentWidgets.OfType<QRWidgetPR>().Single().BinaryPath;
        using var file = SKBitmap.Decode(path);
        // Copying to Bgra8888 gives a byte layout that matches the BGRA32 format passed to the
        // ZXing luminance source below.
        using var code = file.Copy(SKColorType.Bgra8888);
        // Ordering by red puts black (0) before white (255), so the image holds only those two
        // colours.
        Assert.Equal(new[] { SKColors.Black, SKColors.White }, code.Pixels.Distinct().OrderBy(c => c.Red));
        // The top-left pixel lies in the white margin around the code.
        Assert.Equal(SKColors.White, code.GetPixel(0, 0));
        var source = new RGBLuminanceSource(code.Bytes, code.Width, code.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        Assert.Equal("A-1042", new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source))).Text);
    }

    [Fact]
    public void ARestQuestionOnPageTwoAsksTheServerWhenThatPageOpens()
    {
        Next(() => Form.CurrentWidgets?.OfType<QRWidgetPR>().Any() == true);
        // Still empty on page 1, so the request has not been sent before its page opens.
        Assert.Equal("", Route());
        Next(() => Form.CurrentWidgets?.OfType<RestWidgetPR>().Any() == true);
        // Polls for up to 15000 ms, since the request finishes asynchronously after the page is
        // shown.
        RunningApp.PumpUntil(() => Route() != "", 15000);
        // The answer text is the HTTP status, a bar, then the JSON body.
        Assert.StartsWith("200|{\"HasRoute\":true,", Route());
        Assert.Contains("\"Distance\":886", Route());
    }

    [Fact]
    public void ARestQuestionWhoseServerCantBeReachedKeepsNoAnswer()
    {
        Next(() => Form.CurrentWidgets?.OfType<QRWidgetPR>().Any() == true);
        Next(() => Form.CurrentWidgets?.OfType<RestWidgetPR>().Any() == true);
        // Waiting for the route answer first lets page 2's request finish before moving on.
        RunningApp.PumpUntil(() => Route() != "", 15000);
        var toasts = Host.Toasts.Count;
        // Page 3 has no widget to wait for here, so a new toast marks that the step to it is done.
        Next(() => Host.Toasts.Count > toasts);
        // One more pump lets any pending work finish before the empty answer is checked.
        RunningApp.Pump();
        Assert.Equal("", Answer("unreached"));
    }

    private static FormPR Form => Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);

    private static string Route() => Answer("route");

    /// <summary>
    /// Reads the first child of that name under the instance root. A missing value gives "".
    /// </summary>
    private static string Answer(string name) => Form.FormController.Instance.GetRoot().GetChild(name, 0).GetValue()?.GetDisplayText() ?? "";

    /// <summary>The form's forward arrow (the title bar's second right button), until the next page is shown.</summary>
    private static void Next(Func<bool> shown)
    {
        RunningApp.Pump(() => Host.Tap(Form.Page.NavBar.RightBtn1.NativeView));
        // The tap alone does not show the page, so this waits up to 15000 ms for the caller's
        // condition.
        RunningApp.PumpUntil(shown, 15000);
    }
}
