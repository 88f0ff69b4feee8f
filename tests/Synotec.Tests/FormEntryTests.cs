/*
 * Runs the example Site inspection form end to end through the phone program. Each test gets a
 * signed-in Phone, moves through pages with the title bar's next and previous buttons and answers
 * by screen entry number. It then checks toasts, the printed HTML and the files the server stored.
 * Entry numbers are 1-based positions in Program.screen.Entries, and the helpers read phone.Screen
 * before looking them up. Each test instance gets its own temporary folder for generated JPEG
 * photos, deleted in Dispose.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using SkiaSharp;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Workers;
using Program = Synotec.Stubs.Device.Program;

namespace Synotec.Tests;

/// <summary>
/// Form entry: the example form "Site inspection" filled in, saved as a draft,
/// completed, uploaded, looked back at and printed, from the start through the phone program
/// against the backend stand-in.
/// </summary>
[Collection("App")]
public sealed class FormEntryTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test instance, so photos from different tests never collide.
    /// </summary>
    private readonly string _files = Path.Combine(Path.GetTempPath(), "synotec-form-" + Guid.NewGuid().ToString("N"));

    public FormEntryTests()
    {
        Directory.CreateDirectory(_files);
    }

    public void Dispose()
    {
        // Deletes the folder along with the photos written into it.
        Directory.Delete(_files, true);
    }

    [Fact]
    public void TheSiteInspectionFilledInSavedReopenedCompletedUploadedAndPrinted()
    {
        using var phone = SignedIn();
        var photo = Jpeg("photo.jpg", 64, 48, noise: false);
        phone.Tap("Site inspection");
        Next(phone);

        // Moving on with Site unanswered is refused with the required-answer toast, which names
        // the question.
        Next(phone);
        Assert.Equal(AppStrings.Current.AnswerRequired + "\nSite", phone.LastToast);
        // The entry number is found by view type, then the choice is tapped by its text.
        phone.Do($"tap {Entry<AbsSpinner>(phone)}").Tap("Harbour depot");
        Next(phone);
        phone.Type("Enter text", "Alex Harper");
        Next(phone);
        // 60 is out of range, so Next is refused with the range message and 3 is entered instead.
        phone.Do($"type {Entry<EditText>(phone)} 60");
        Next(phone);
        Assert.Equal("Enter between 0 and 50 visits.", phone.LastToast);
        phone.Do($"type {Entry<EditText>(phone)} 3");
        Next(phone);
        phone.Type("Enter a number", "14.5");
        Next(phone);
        // Kept to compare with the submitted visit_date later.
        var visit = DateTime.Today.AddDays(6);
        phone.Do($"type {Entry<DatePicker>(phone)} {visit:yyyy-MM-dd}");
        Next(phone);
        phone.Do($"type {Entry<TimePicker>(phone)} 09:45");
        Next(phone);
        // the next visit starts at now, before this visit
        Next(phone);
        Assert.Equal("The next visit must be after this one.", phone.LastToast);
        // Ninety days after the visit, at 10:00, puts the next visit after this one.
        phone.Do($"type {Entry<DatePicker>(phone)} {visit.AddDays(90):yyyy-MM-dd}").Do($"type {Entry<TimePicker>(phone)} 10:00");
        Next(phone);
        // Typing narrows the choices; Pick ticks the one shown with this text.
        phone.Type("Type to search", "fa");
        Pick(phone, "Fair");
        Next(phone);
        phone.Type("Type to search", "e");
        // Two hazards are ticked; they are submitted as wiring|water.
        Pick(phone, "Exposed wiring");
        Pick(phone, "Deep water");
        Next(phone);
        // The gps command answers the location request with these coordinates and 4 m accuracy;
        // the wait is for the dialog to close and the accuracy to show.
        phone.Tap("Get GPS location").Do("gps -36.8427 174.7660 4");
        phone.WaitFor(() => Host.TopDialog == null && phone.Screen.Contains("Accuracy: 4m"));
        Next(phone);
        // The camera returns the generated photo file.
        phone.Tap("Take photo").Do("result " + photo);
        Next(phone);

        // the defects section is relevant only when there are defects
        Assert.Contains("\"No\"", phone.Screen);
        // With no defects, Next skips to Parts used.
        Next(phone);
        Assert.Contains("\"Parts used\"", phone.Screen);
        // Goes back to answer Yes, which makes the defects section relevant.
        Prev(phone);
        phone.Type("Type to search", "y");
        Pick(phone, "Yes");
        Next(phone);
        Assert.Contains("\"Describe the defects *\"", phone.Screen);
        Next(phone);
        // The description is now required.
        Assert.Equal(AppStrings.Current.AnswerRequired + "\nDescribe the defects", phone.LastToast);
        phone.Type("Enter text", "Cracked railing");
        Next(phone);
        phone.Type("Type to search", "hi");
        Pick(phone, "High");
        Next(phone);

        // a table of repeats: a row added on its own page, back on the table with its line total
        phone.Tap("Add row");
        // The row page has two text entries; the second (nth = 1) takes the quantity.
        phone.Type("Enter text", "Bolt M8").Do($"type {Entry<EditText>(phone, 1)} 4").Type("Enter a number", "2.5");
        Prev(phone);
        // The table shows the row's cells and the line total, 4 × 2.5 = 10.
        foreach (var cell in new[] { "Bolt M8", "4", "2.5", "10" })
        {
            phone.Number(cell);
        }
        Next(phone);
        // The total on the next page shows 10.
        Assert.Contains("EditText \"10\"", phone.Screen);
        Next(phone);
        Next(phone);
        Assert.Equal(AppStrings.Current.AnswerRequired + "\nInspector signature", phone.LastToast);
        // draw puts strokes on the signature view.
        phone.Do($"draw {Entry<SyneLix.UI.DrawView>(phone)}");
        Next(phone);
        phone.Number(AppStrings.Current.EndForm);

        // saved as a draft: on the icon board's badge and in the drafts
        phone.Tap("Exit").Tap(AppStrings.Current.SaveAndExit);
        // Save and exit returns to the board, whose badge counts the one draft.
        Assert.Equal("IconBoardActivity", phone.Activity);
        Assert.Contains("FendavexBadgeView \"1\"", phone.Screen);
        phone.Tap("Drafts");
        // The draft's row starts with the chosen site; Open reopens it in the form.
        phone.Do($"tap {Row(phone, "Harbour depot | ")}").Tap(AppStrings.Current.Open);
        Assert.Equal("FormActivity", phone.Activity);
        Next(phone);
        // The reopened draft kept its answers.
        Assert.Contains("MultiSelectSpinner \"Harbour depot\"", phone.Screen);
        Next(phone);
        Assert.Contains("EditText \"Alex Harper\"", phone.Screen);
        while (!phone.Screen.Contains(AppStrings.Current.EndForm))
        {
            Next(phone);
        }

        // completed: uploaded, then printed
        var jobs = Android.Print.PrintManager.Jobs.Count;
        phone.Tap(AppStrings.Current.UploadAndPrint);
        phone.WaitFor(() => phone.Activity == "FormEntryPrintActivity" && Android.Print.PrintManager.Jobs.Count > jobs);
        Assert.Equal(AppStrings.Current.DataWillUpload, phone.LastToast);
        _ = phone.Screen;
        // The single printout file in the app's printouts folder, read as HTML.
        var printed = File.ReadAllText(Directory.GetFiles(Path.Combine(Host.DataDirectory, "printouts")).Single());
        Assert.Contains("<p>Inspector: Alex Harper</p>", printed);
        Assert.Contains("<p>Defects (high): Cracked railing</p>", printed);
        // Numbers are printed with two decimals: 2.5 becomes 2.50 and the total 10.00.
        Assert.Contains("<tr><td>Bolt M8</td><td>4</td><td>2.50</td><td>10.00</td></tr>", printed);
        // Two embedded images: the photo and the signature.
        Assert.Equal(2, Regex.Matches(printed, @"<img src=""data:image/(jpeg|png);base64, ").Count);

        // Two files for this entry: the photo and the signature.
        var entry = WaitForEntry(phone, 2);
        // The submitted answers, one element per question name, with groups nested.
        var answers = XElement.Parse(File.ReadAllText(Path.Combine(entry, "submission.xml")));
        Assert.Equal("Alex Harper", answers.Element("inspector")!.Value);
        Assert.Equal(visit.ToString("yyyy-MM-dd"), answers.Element("visit_date")!.Value);
        Assert.Equal("fair", answers.Element("condition")!.Value);
        // Multiple choices are sent as their values joined by "|".
        Assert.Equal("wiring|water", answers.Element("hazards")!.Value);
        // 174.7660 is sent without its trailing zero and more may follow, hence StartsWith.
        Assert.StartsWith("-36.8427 174.766", answers.Element("location")!.Value);
        Assert.Equal("high", answers.Element("defects")!.Element("severity")!.Value);
        Assert.Equal("10", answers.Element("total")!.Value);
        // The device's copy of the entry's files, in a folder named like the server's.
        var local = Path.Combine(Host.DataDirectory, "files", "101", "entries", Path.GetFileName(entry));
        // File names come from the answers; each server copy must match the device's byte for
        // byte.
        foreach (var name in new[] { answers.Element("photo")!.Value, answers.Element("signature")!.Value })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, name)), File.ReadAllBytes(Path.Combine(entry, "files", name)));
        }

        // back in the drafts, where it was opened: none left; in the history, opened read-only
        phone.Do("back");
        phone.Number(AppStrings.Current.NoFormsSaved);
        // The history search for "railing" finds the entry by its defects answer.
        phone.Do("back").Tap("History").Type("Type to search", "railing");
        // The screen dump writes line breaks as \n, so the row summary's two breaks appear that
        // way.
        Assert.Contains("\\n\\nDescribe the defects...: Cracked railing\"", phone.Screen);
        phone.Do($"tap {Row(phone, "Harbour depot | ")}");
        Next(phone);
        Next(phone);
        Assert.Contains("EditText \"Alex Harper\" (read-only)", phone.Screen);

        // Clear all asks, then empties the history
        for (var i = 0; i < 3 && phone.Activity != "HistoryActivity"; i++)
            phone.Do("back");
        // The first tap asks for confirmation; the second, in the dialog, clears.
        phone.Tap(AppStrings.Current.ClearAll);
        Assert.Contains(AppStrings.Current.ClearHistory, phone.Screen);
        phone.Tap(AppStrings.Current.ClearAll);
        phone.Tap("History");
        phone.Number(AppStrings.Current.NoFormsSaved);
    }

    [Fact]
    public void ADraftIsKeptOnlyWhenSavedUntilDeleted()
    {
        using var phone = SignedIn();

        // left without saving: nothing kept
        phone.Tap("Site inspection");
        Next(phone);
        phone.Do($"tap {Entry<AbsSpinner>(phone)}").Tap("Marina office");
        // Leaving without saving must be confirmed.
        phone.Tap("Exit").Tap(AppStrings.Current.ExitWithoutSaving).Tap(AppStrings.Current.YesExit);
        // No badge means no draft was kept.
        Assert.DoesNotContain("FendavexBadgeView", phone.Screen);
        phone.Tap("Drafts");
        phone.Number(AppStrings.Current.NoFormsSaved);
        phone.Do("back");

        // saved half done: a draft (not history) until deleted from the drafts
        phone.Tap("Site inspection");
        Next(phone);
        phone.Do($"tap {Entry<AbsSpinner>(phone)}").Tap("Ferry terminal");
        phone.Tap("Exit").Tap(AppStrings.Current.SaveAndExit);
        Assert.Contains("FendavexBadgeView \"1\"", phone.Screen);
        // The saved draft adds nothing to the history.
        Assert.Empty(Synotec.Mobile.Models.HistoryEntry.GetEntries(null));
        // Deleting must also be confirmed.
        phone.Tap("Drafts").Do($"tap {Row(phone, "Ferry terminal | ")}").Tap(AppStrings.Current.Delete).Tap(AppStrings.Current.YesDeleteIt);
        phone.WaitFor(() => phone.Screen.Contains(AppStrings.Current.NoFormsSaved));
        phone.Do("back");
        Assert.DoesNotContain("FendavexBadgeView", phone.Screen);
    }

    /// <summary>
    /// The entry's files go the way the server's feature flags choose: small files whole to
    /// files/FormEntryFileUp; big ones in parts to upload/{name}.part{n}, announced by POST upload
    /// (the server names the upload) or, with local chunking, by upload/chunkedfileinfo (the app cut
    /// them). The server joins the parts.
    /// </summary>
    [Theory]
    [InlineData(0, "POST files/FormEntryFileUp|POST upload|POST upload/PHOTO.part0|POST upload/PHOTO.part1|POST upload/PHOTO.part2")]
    [InlineData(2, "POST files/FormEntryFileUp|POST upload/chunkedfileinfo|POST upload/PHOTO.part0|POST upload/PHOTO.part1|POST upload/PHOTO.part2")]
    public void TheEntrysFilesTakeThePathTheFeatureFlagsChoose(int flags, string expected)
    {
        // A new phone, with the flags set on the server before signing in so this run uses them.
        using var phone = new Phone();
        phone.EditServer("providers/1/provider.json", p => p["AppFeatureFlags"] = flags);
        phone.Type("Login ID", RunningApp.LoginId).Type("Password", RunningApp.Password);
        phone.WaitFor(() => phone.Activity == "IconBoardActivity");
        // Noise keeps the JPEG between two and three 102400-byte parts, hence three part uploads
        // in each expected list.
        var photo = Jpeg("big.jpg", 480, 360, noise: true);
        Assert.InRange(new FileInfo(photo).Length, 2 * 102400 + 1, 3 * 102400);

        FillRequired(phone, "North pump station", photo);
        // Upload only, without printing.
        phone.Tap(AppStrings.Current.Upload);
        var entry = WaitForEntry(phone, 2);

        var answers = XElement.Parse(File.ReadAllText(Path.Combine(entry, "submission.xml")));
        var photoName = answers.Element("photo")!.Value;
        var signatureName = answers.Element("signature")!.Value;
        // The entry id as 32 hex digits, as it appears in the uploaded file names.
        var id = Guid.Parse(Path.GetFileName(entry)).ToString("N");
        var local = Path.Combine(Host.DataDirectory, "files", "101", "entries", Path.GetFileName(entry));
        foreach (var name in new[] { photoName, signatureName })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, name)), File.ReadAllBytes(Path.Combine(entry, "files", name)));
        }
        // Only file uploads count. The photo and signature names, with entry id and .1, become
        // PHOTO and SIGNATURE; repeats are dropped, and both lists are compared in ordinal order.
        var uploads = phone.Requests
            .Where(r => Regex.IsMatch(r, "^POST (files/FormEntryFileUp|upload)"))
            .Select(r => r.Replace($"{photoName}.{id}.1", "PHOTO").Replace($"{signatureName}.{id}.1", "SIGNATURE"))
            .Distinct()
            .Order(StringComparer.Ordinal);
        Assert.Equal(expected.Split('|').Order(StringComparer.Ordinal), uploads);
        // After joining the parts, the server left nothing in its uploads folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(phone.ServerData, "uploads")));
    }

    [Fact]
    public void AnEntryUploadedAndPrintedIsNotSentAgainAtTheNextStart()
    {
        using var phone = SignedIn();
        FillRequired(phone, "Marina office", null);
        var jobs = Android.Print.PrintManager.Jobs.Count;
        phone.Tap(AppStrings.Current.UploadAndPrint);
        phone.WaitFor(() => phone.Activity == "FormEntryPrintActivity" && Android.Print.PrintManager.Jobs.Count > jobs);
        WaitForEntry(phone, 1);
        // Waits for the transfer worker to finish before restarting.
        phone.WaitFor(() => !TransferWorker.IsRunning);

        // started again on the same data folder: the start's sync sends what still needs sending
        phone.Restart();
        phone.Type("Login ID", RunningApp.LoginId).Type("Password", RunningApp.Password);
        // More than one tasksearch request shows the start's sync also ran after the restart.
        phone.WaitFor(() => phone.Activity == "IconBoardActivity" && phone.Requests.Count(r => r == "POST tasksearch") > 1 && !TransferWorker.IsRunning);
        // Counted over both runs: the entry was posted only once.
        Assert.Single(phone.Requests, r => r == "POST formentry");
    }

    [Fact]
    public void CompletingWithRememberedAnswersKeepsEachHistoryAnswerOnce()
    {
        using var phone = SignedIn();
        FillRequired(phone, "Marina office", null);
        // Set after filling in and reset in finally, because the user setting carries over to
        // later tests.
        AppConfig.User.RememberAnswers = true;
        try
        {
            phone.Tap(AppStrings.Current.Upload);
            WaitForEntry(phone, 1);
            var names = Synotec.Mobile.Models.HistoryEntry.GetEntries(null).Single().Answers.Select(a => a.Name).ToList();
            Assert.Contains("inspector", names);
            // Each answer name appears once.
            Assert.Equal(names.Distinct(), names);
        }
        finally
        {
            AppConfig.User.RememberAnswers = false;
        }
    }

    [Fact]
    public void TwoBindsEditingOtherColumnsOfExistingRowsBothReachTheDisk()
    {
        using var phone = SignedIn();
        var sites = Guid.Parse("7e1c0d00-0000-4000-8000-000000000001");
        // An upsert bind on the row with this code, writing one answer into one column.
        DSBind Edit(string code, int column, string value) => new DSBind
        {
            Id = sites, BindType = FormElementBindType.Upsert, BoundRowId = code, KeyDataName = "site",
            ColumnBinds = new List<DSColumnBind> { new DSColumnBind { ColumnIndex = column, Answer = new FormAnswer { Name = "site", Value = value, Type = FormElementType.Text } } },
        };

        // Both binds go in one call, each on a different row and column, and both edits must reach
        // the list's data.
        new FormSaveToDisk().ProcessDataSourceBindings(new List<DSBind> { Edit("S001", 5, "Check"), Edit("S002", 4, "2025-01-06") });

        var rows = Synotec.Mobile.Models.DataSource.Get(sites).Rows;
        // Column 5 holds the status and column 4 the date, as in the Sites rows.
        Assert.Equal("Check", rows.Single(r => r.Value() == "S001").Data[5]);
        Assert.Equal("2025-01-06", rows.Single(r => r.Value() == "S002").Data[4]);
    }

    private static Phone SignedIn()
    {
        // A new phone signed in with the test account, returned once the icon board is showing.
        var phone = new Phone();
        phone.Type("Login ID", RunningApp.LoginId).Type("Password", RunningApp.Password);
        phone.WaitFor(() => phone.Activity == "IconBoardActivity");
        return phone;
    }

    /// <summary>
    /// From the icon board to the end page with the required answers (and the inspector Quinn), the
    /// photo taken when one is given.
    /// </summary>
    private void FillRequired(Phone phone, string site, string photo)
    {
        phone.Tap("Site inspection");
        Next(phone);
        phone.Do($"tap {Entry<AbsSpinner>(phone)}").Tap(site);
        Next(phone);
        phone.Type("Enter text", "Quinn");
        // Pages forward over the optional questions to the photo page.
        while (!phone.Screen.Contains("\"Photo of the site\""))
        {
            Next(phone);
        }
        if (photo != null)
        {
            phone.Tap("Take photo").Do("result " + photo);
        }
        // Then on to the signature, the last required answer.
        while (!phone.Screen.Contains("\"Inspector signature *\""))
        {
            Next(phone);
        }
        phone.Do($"draw {Entry<SyneLix.UI.DrawView>(phone)}");
        Next(phone);
        phone.Number(AppStrings.Current.EndForm);
    }

    /// <summary>The form's forward arrow (the title bar's second right button).</summary>
    private static void Next(Phone phone) => phone.Do($"tap {EntryOf(phone, Form.Page.NavBar.RightBtn1.NativeView)}");

    /// <summary>
    /// The title bar's first right button goes back a page.
    /// </summary>
    private static void Prev(Phone phone) => phone.Do($"tap {EntryOf(phone, Form.Page.NavBar.RightBtn0.NativeView)}");

    /// <summary>
    /// The form presenter, which must be current.
    /// </summary>
    private static FormPR Form => Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);

    /// <summary>Ticks the choice shown with this text (its check box is the entry before it).</summary>
    private static void Pick(Phone phone, string choice)
    {
        // The text's entry number. Its check box is the entry before it, at list index text - 2,
        // because entry numbers start at 1.
        var text = phone.Number(choice);
        Assert.IsAssignableFrom<CompoundButton>(Program.screen.Entries[text - 2].View);
        phone.Do($"tap {text - 1}");
    }

    private static int EntryOf(Phone phone, View view)
    {
        // Reads the screen first, because the entries are then taken from Program.screen.
        _ = phone.Screen;
        var index = Program.screen.Entries.ToList().FindIndex(e => e.View == view);
        Assert.True(index >= 0, "not on the screen:\n" + phone.Screen);
        // Entry numbers start at 1, list indexes at 0.
        return index + 1;
    }

    /// <summary>The number of the nth entry showing a view of that kind.</summary>
    private static int Entry<T>(Phone phone, int nth = 0) where T : View
    {
        _ = phone.Screen;
        // The 1-based numbers of every entry whose view is a T, in screen order.
        var indexes = Program.screen.Entries.Select((e, i) => (e, i)).Where(x => x.e.View is T).Select(x => x.i + 1).ToList();
        Assert.True(indexes.Count > nth, $"no {typeof(T).Name} on the screen:\n" + phone.Screen);
        return indexes[nth];
    }

    /// <summary>The number of the list row whose text starts so.</summary>
    private static int Row(Phone phone, string start)
    {
        // A row line in the screen dump starts with its number, then row "..."; the number is the
        // line's first word.
        var line = phone.Screen.Split('\n').FirstOrDefault(l => Regex.IsMatch(l, @"^\s*\d+ +row """) && l.Contains("row \"" + start));
        Assert.True(line != null, $"no row \"{start}...\" on the screen:\n" + phone.Screen);
        return int.Parse(line.Trim().Split(' ')[0]);
    }

    /// <summary>The server's folder of the one entry received, once its files are in.</summary>
    private static string WaitForEntry(Phone phone, int files)
    {
        var entries = Path.Combine(phone.ServerData, "providers", "1", "entries");
        // The one entry folder, or null if there is none; SingleOrDefault throws if there are
        // more.
        string Folder() => Directory.Exists(entries) ? Directory.GetDirectories(entries).SingleOrDefault() : null;
        // The entry counts as in once entry.json exists and the files folder holds exactly the
        // expected number of files.
        phone.WaitFor(() => Folder() is { } f && File.Exists(Path.Combine(f, "entry.json"))
            && Directory.Exists(Path.Combine(f, "files")) && Directory.GetFiles(Path.Combine(f, "files")).Length == files);
        return Folder();
    }

    /// <summary>A camera picture: plain, or noise (which JPEG can't squeeze, so it stays big).</summary>
    private string Jpeg(string name, int width, int height, bool noise)
    {
        // A fixed seed, so the noise picture is the same on every run.
        var random = new Random(7);
        using var bitmap = new SKBitmap(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Plain fills every pixel with one colour; noise gives each pixel a random colour.
                bitmap.SetPixel(x, y, noise ? new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)) : new SKColor(30, 120, 200));
            }
        }
        var path = Path.Combine(_files, name);
        // Quality 100 keeps the noise picture large.
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
