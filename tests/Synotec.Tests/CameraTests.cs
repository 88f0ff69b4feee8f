/*
 * Drives the shared running app to a form page, taps a capture button and hands an image file to
 * the phone program's camera command, then reads the result back from the form's widget. The
 * barcode test draws "A-1042" as a CODE_128 image and expects it as the answer, with a beep played
 * after the scan opened. The photo test sets a GPS fix, takes a picture, and checks the saved
 * file's size, watermark area and EXIF latitude. Images go into a temp folder per test instance,
 * which Dispose deletes after leaving the form unsaved.
 */
using Android.Media;
using Android.StandIn;
using SkiaSharp;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Presenters.FormWidgets;
using ZXing;

namespace Synotec.Tests;

/// <summary>
/// The barcode scanner and the in-app camera on the example form "Asset survey": what the phone's
/// camera sees (the phone program's "camera FILE") reaches the app as a preview frame or as the picture taken.
/// </summary>
[Collection("App")]
public sealed class CameraTests : IDisposable
{
    private readonly string _files = Directory.CreateTempSubdirectory("synotec-camera-").FullName;

    public void Dispose()
    {
        // the form is left without saving, for the next test on the shared app
        RunningApp.ExitFormWithoutSaving();
        Directory.Delete(_files, true);
    }

    [Fact]
    public void AScannedCode128BeepsAndAnswersTheAssetTag()
    {
        RunningApp.SignedInAtStart();
        RunningApp.OpenFormPage("Asset survey", "Asset tag");
        RunningApp.TapShown("Scan barcode");
        Assert.IsType<BarcodeCapturePR>(AppConfig.Navigation.CurrentPresenter);
        // Counted before the scan so that only tones played after it are checked, through
        // Skip(tones).
        var tones = ToneGenerator.Played.Count;

        // Each set bit of the 600×200 matrix becomes a black pixel and every other bit a white
        // one.
        var matrix = new MultiFormatWriter().encode("A-1042", BarcodeFormat.CODE_128, 600, 200);
        using var code = new SKBitmap(matrix.Width, matrix.Height);
        for (int y = 0; y < matrix.Height; y++)
            for (int x = 0; x < matrix.Width; x++)
                code.SetPixel(x, y, matrix[x, y] ? SKColors.Black : SKColors.White);
        RunningApp.Phone("camera " + Save(code, "code.png"));

        var widget = Form.CurrentWidgets.OfType<BarcodeCaptureWidgetPR>().Single();
        Assert.Equal("A-1042", widget.GetAnswer()?.GetDisplayText());
        Assert.Contains(Tone.PropBeep, ToneGenerator.Played.Skip(tones));
    }

    [Fact]
    public void APhotoFromTheInAppCameraIsScaledWatermarkedAndGeoTagged()
    {
        RunningApp.SignedInAtStart();
        RunningApp.OpenFormPage("Asset survey", "Photo of the asset");
        RunningApp.TapShown("Take photo");
        var capture = Assert.IsType<ImageCapturePR>(AppConfig.Navigation.CurrentPresenter);
        // -33.8568 is 33° and 0.8568×60 = 51.408', and 0.408×60 = 24.48", so EXIF holds
        // 33/1,51/1,24480/1000 with "S" for the negative sign.
        RunningApp.Phone("gps -33.8568 151.2153 4");
        RunningApp.Pump(() => Host.Tap(capture.Page.CaptureBtn.NativeView));
        var blue = new SKColor(30, 120, 200);
        // Scaling 1200×1600 so the long side is 800 halves both sides, giving 600×800.
        using var photo = new SKBitmap(1200, 1600);
        photo.Erase(blue);
        RunningApp.Phone("camera " + Save(photo, "photo.jpg"));
        RunningApp.TapShown(AppStrings.Current.Done);
        RunningApp.PumpUntil(() => AppConfig.Navigation.CurrentPresenter is FormPR, 15000);

        var path = Form.CurrentWidgets.OfType<ImageWidgetPR>().Single().BinaryPath;
        using var saved = SKBitmap.Decode(path);
        // upright and scaled to the form's 800 pixels; the text "Asset " is drawn in the top left corner only
        Assert.Equal((600, 800), (saved.Width, saved.Height));
        // Counts pixels in the left 300 columns of rows top to bottom-1 whose red and blue differ
        // from the fill by more than 60 in total.
        int Marked(int top, int bottom) => Enumerable.Range(top, bottom - top).Sum(y => Enumerable.Range(0, 300)
            .Count(x => Math.Abs(saved.GetPixel(x, y).Red - blue.Red) + Math.Abs(saved.GetPixel(x, y).Blue - blue.Blue) > 60));
        Assert.True(Marked(0, 60) > 100);
        Assert.Equal(0, Marked(100, 800));
        Assert.Equal(("33/1,51/1,24480/1000", "S"), (new ExifInterface(path).GetAttribute("GPSLatitude"), new ExifInterface(path).GetAttribute("GPSLatitudeRef")));
    }

    private static FormPR Form => Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);

    private string Save(SKBitmap bitmap, string name)
    {
        var path = Path.Combine(_files, name);
        // The name's extension picks the format: ".png" is saved as PNG and anything else as JPEG
        // at quality 95.
        using var data = bitmap.Encode(name.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 95);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
