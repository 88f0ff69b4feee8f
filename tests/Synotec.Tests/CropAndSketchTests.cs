/*
 * Drives the crop and sketch screens of the Asset survey form through the phone program's text
 * commands. The crop test writes a known 800x600 JPEG, drags the crop view's corner onto a point
 * of the photo, confirms, and waits until the OCR upload reaches the server; the bytes sent must
 * equal the widget's local file, and pixel checks show which part was kept. The sketch test draws
 * one stroke and checks the saved PNG. Colours are compared with a tolerance because the photo
 * passes through JPEG encoding.
 */
using System.Globalization;
using SkiaSharp;
using SyneLix.UI;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Presenters.FormWidgets;
using Program = Synotec.Stubs.Device.Program;

namespace Synotec.Tests;

/// <summary>
/// The crop and drawing screens, reached from the Asset survey form with the
/// phone program's commands.
/// </summary>
[Collection("App")]
public sealed class CropAndSketchTests : IDisposable
{
    /// <summary>
    /// Temp folder for the test photo, removed in Dispose.
    /// </summary>
    private readonly string _files = Directory.CreateTempSubdirectory("synotec-crop-").FullName;

    public void Dispose() => Directory.Delete(_files, true);

    [Fact]
    public void TheRectangleChosenOnTheCropViewIsThePartOfThePhotoKeptAndSentForRecognition()
    {
        RunningApp.SignedInAtStart();
        // a yellow 800x600 plate with a green block at (200,150)-(300,250) and a blue one in the bottom right corner
        var plate = Path.Combine(_files, "plate.jpg");
        using (var bitmap = new SKBitmap(800, 600))
        {
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Yellow);
                canvas.DrawRect(200, 150, 100, 100, new SKPaint { Color = SKColors.Green });
                canvas.DrawRect(700, 500, 100, 100, new SKPaint { Color = SKColors.Blue });
            }
            File.WriteAllBytes(plate, bitmap.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray());
        }
        RunningApp.OpenFormPage("Asset survey", "Rating plate");
        RunningApp.Phone($"tap {RunningApp.Entry(e => (e.View as Android.Widget.TextView)?.Text == "Take photo")}");
        // Answers the camera request with the photo file.
        RunningApp.Phone("result " + plate);

        // the photo is fitted into the view and centred; its top left corner goes onto the photo's (200,150)
        var view = (SKDrawView)Program.screen.Entries[RunningApp.Entry(e => e.View is SKDrawView) - 1].View;
        // Fitted, centred placement: for a 400x600 view, scale is min(0.5, 1) = 0.5, left is 0 and
        // top is (600 - 300) / 2 = 150, so the photo's (200,150) sits at view (100,225).
        float scale = Math.Min(view.Width / 800f, view.Height / 600f), left = (view.Width - 800 * scale) / 2, top = (view.Height - 600 * scale) / 2;
        // Drag points go as fractions of the view size in invariant round-trip form, so the
        // decimal separator is always a point.
        string X(float x) => (x / view.Width).ToString("R", CultureInfo.InvariantCulture);
        string Y(float y) => (y / view.Height).ToString("R", CultureInfo.InvariantCulture);
        RunningApp.Phone($"drag {RunningApp.Entry(e => e.View == view)} {X(left)} {Y(top)} {X(left + 200 * scale)} {Y(top + 150 * scale)}");
        RunningApp.Phone($"tap {RunningApp.Entry(e => (e.View as Android.Widget.TextView)?.Text == "Confirm")}");

        var form = Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);
        var ocr = Path.Combine(RunningApp.ServerData, "providers", "1", "ocr");
        var widget = form.CurrentWidgets.OfType<OCRWidgetPR>().Single();
        // Waits until the widget has its result and the server's ocr folder holds a file of the
        // same name.
        RunningApp.PumpUntil(() => !widget.IsWaitingForData && File.Exists(Path.Combine(ocr, Path.GetFileName(widget.BinaryPath))), 30000);
        Assert.False(form.IsBusy);
        var sent = File.ReadAllBytes(Path.Combine(ocr, Path.GetFileName(widget.BinaryPath)));
        Assert.Equal(File.ReadAllBytes(widget.BinaryPath), sent);
        using var cropped = SKBitmap.Decode(sent);
        // The kept part runs from the photo's (200,150) to its bottom right corner, 600x450, with
        // one pixel of rounding allowed.
        Assert.InRange(cropped.Width, 599, 600);
        Assert.InRange(cropped.Height, 449, 450);
        // Crop pixel (50,50) is photo (250,200), inside the green block; (550,400) is photo
        // (750,550), inside the blue one; the other two fall on yellow.
        foreach (var (x, y, color) in new[] { (50, 50, SKColors.Green), (150, 150, SKColors.Yellow), (550, 400, SKColors.Blue), (450, 300, SKColors.Yellow) })
            AssertNear(color, cropped.GetPixel(x, y));
    }

    [Fact]
    public void ANewDrawingIsSavedAsThePngAnswerOfTheSketch()
    {
        RunningApp.SignedInAtStart();
        RunningApp.OpenFormPage("Asset survey", "Sketch of the layout");
        RunningApp.Phone($"tap {RunningApp.Entry(e => (e.View as Android.Widget.TextView)?.Text == "New drawing")}");
        Assert.IsType<SketchPR>(AppConfig.Navigation.CurrentPresenter);
        // a stroke through the middle, from the bottom left to the top right
        RunningApp.Phone($"draw {RunningApp.Entry(e => e.View is DrawView)}");
        RunningApp.Phone("back");

        // Back returns to the form, where the sketch widget now holds the drawing's file.
        var sketch = Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter).CurrentWidgets.OfType<SketchWidgetPR>().Single();
        Assert.EndsWith(".png", sketch.GetAnswer().GetDisplayText());
        using var drawing = SKBitmap.Decode(sketch.BinaryPath);
        AssertNear(SKColors.Black, drawing.GetPixel(drawing.Width / 2, drawing.Height / 2));
        AssertNear(SKColors.White, drawing.GetPixel(drawing.Width / 4, drawing.Height / 4));
    }

    /// <summary>
    /// Sums the red, green and blue differences and passes below 60; SKColors.Green (0,128,0)
    /// against a decoded (6,120,3) gives 6 + 8 + 3 = 17.
    /// </summary>
    private static void AssertNear(SKColor expected, SKColor actual) =>
        Assert.True(Math.Abs(expected.Red - actual.Red) + Math.Abs(expected.Green - actual.Green) + Math.Abs(expected.Blue - actual.Blue) < 60, $"{actual} is not {expected}");
}
