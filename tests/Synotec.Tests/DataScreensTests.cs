/*
 * Drives the signed-in app through its data screens and checks what they show. Each test goes back
 * to the start screen with RunningApp.SignedInAtStart, taps views found by their visible text, and
 * pumps the app before asserting on AppConfig.Navigation.CurrentPresenter. The private helpers
 * read the screen back as text. IsShown walks a view's parents to decide whether it is visible,
 * and Texts flattens a view tree into its visible, non-empty texts. RowViews, Rows and RowTitles
 * turn the visible children of the shown adapter view into rows, with the first text as each row's
 * title. Tests that change the board layout, a draft, a server data file or a downloaded list put
 * it back in a finally block, so later tests start from the same data.
 */
using System.Text.Json.Nodes;
using Android.App;
using Android.Gms.Maps;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using ServiceStack;
using ServiceStack.Text;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;

namespace Synotec.Tests;

/// <summary>
/// The data screens through the running app, signed in as alex against the backend stand-in's
/// example data: the icon board, the Sites listing with its Filter screen, the Site details
/// screen, the Sites map and the sync of the Sites list.
/// </summary>
[Collection("App")]
public class DataScreensTests
{
    /// <summary>
    /// Id of the Sites list, read back through DataSource.Get in the filter and sync tests.
    /// </summary>
    static readonly Guid SitesList = Guid.Parse("7e1c0d00-0000-4000-8000-000000000001");
    /// <summary>
    /// Id of the Site inspection form, used to make a draft for the badge check.
    /// </summary>
    static readonly Guid InspectionForm = Guid.Parse("7e1c0a00-0000-4000-8000-000000000002");

    [Fact]
    public void IconBoardShowsDesignedAutoAndBadgedIconsThatOpenTheirScreens()
    {
        // Each step starts from the icon board, because a tapped icon leaves its own activity on
        // top.
        RunningApp.SignedInAtStart();
        // Pairs of icon text and the class name of the activity its tap must bring to the front.
        foreach (var (icon, activity) in new[]
        {
            ("Site inspection", "FormActivity"), ("Sites", "ListingActivity"), ("Sites map", "MappingActivity"),
            ("Tasks", "TasksActivity"), ("Drafts", "SavedEntriesActivity"), ("History", "HistoryActivity"),
        })
        {
            Tap(icon);
            Assert.Equal(activity, Host.CurrentActivity.GetType().Name);
            // Returns to the board so the next icon is on screen to tap.
            RunningApp.SignedInAtStart();
        }

        // the form's drafts are counted in a badge on its icon once the board is back on top
        var draft = FormEntry.New(AppConfig.Provider.Id, Screen.Get<FormScreen>(InspectionForm));
        draft.Save();
        try
        {
            // Sites is opened only to have a screen to go back from.
            Tap("Sites");
            RunningApp.Pump(Host.Back);
            // Only a badge that is visible through all of its parents counts.
            var badge = RunningApp.FindView<global::FendavexBadgeView>(b => IsShown(b));
            // The expected text is the live count of incomplete entries for the draft's form, not
            // a fixed 1.
            Assert.Equal(FormEntry.GetForFormKey(draft.ScreenKey, isComplete: false).Count.ToString(), badge.Text);
            // The badge shares a group with the icon's label, which is that group's first child.
            Assert.Equal("Site inspection", ((ViewGroup)badge.Parent).GetChildAt(0) is TextView t ? t.Text : null);
        }
        finally
        {
            // Deleted even when an assertion fails, so later tests see no badge and no drafts.
            draft.Delete(true);
        }

        // a board without a design lists the screens, but not hidden ones nor details bound to a list
        RunningApp.Pump(() => AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.IconBoard, Guid.Empty)));
        var board = Assert.IsType<IconBoardPR>(AppConfig.Navigation.CurrentPresenter);
        // Only badge buttons count, in board order; Tasks, Drafts and History from the designed
        // board are absent here, and Asset survey is present.
        Assert.Equal(new[] { "Site inspection", "Sites", "Sites map", "Asset survey" }, board.Page.Icons.OfType<Synotec.Mobile.UI.VBadgeButton>().Select(i => i.Text));
        Assert.NotNull(Shown("Site inspection"));
        Tap("Sites map");
        Assert.IsType<MappingPR>(AppConfig.Navigation.CurrentPresenter);
    }

    [Fact]
    public void AnIconDesignedBeforeIconButtonsShowsOnTheBoardWithTheIconColour()
    {
        RunningApp.SignedInAtStart();
        var board = Assert.IsType<IconBoardPR>(AppConfig.Navigation.CurrentPresenter);
        // The layout file the board loads from; the test rewrites it and has the board reload
        // through OnResume.
        var path = board.Model.LayoutJsvPath;
        var layout = board.Model.Layout;
        // Serialized before the change so the finally block can write the file back as it was.
        var original = TypeSerializer.SerializeToString(layout);
        // The item sets only the deprecated title, icon and interaction fields and no IconBtn,
        // which is the older design form under test.
        layout.Controls.Add(new IconBoardDesignControl
        {
            Type = IconBoardControlType.iconItem, DeprecatedIconTitle = new ScreenDesignTranslationText("Tide gauge"), DeprecatedDisplayIcon = "Form",
            DeprecatedInteraction = new ScreenDesignInteraction { InteractionType = InteractionType.None },
        });
        // Written with the app's encryption setting so the board can read it back as it reads its
        // own file.
        AppConfig.FileSystem.FileWriteText(path, TypeSerializer.SerializeToString(layout), AppConfig.UseEncryption);
        try
        {
            // The test expects OnResume to read the layout file again, so the added item appears
            // only after this call.
            RunningApp.Pump(board.OnResume);
            Assert.NotNull(Shown("Tide gauge"));
            // After loading, the last control has an icon button whose background is the
            // provider's icon colour.
            Assert.Equal(AppConfig.Provider.Config.IconColor, board.Model.Layout.Controls.Last().IconBtn.BgColor);
        }
        finally
        {
            // Restores the file and reloads the board so it shows its original icons again.
            AppConfig.FileSystem.FileWriteText(path, original, AppConfig.UseEncryption);
            RunningApp.Pump(board.OnResume);
        }
    }

    [Fact]
    public void ListingShowsSyncedRowsSearchesFiltersAndClears()
    {
        var listing = OpenSites();
        // Five synced rows, ordered by title.
        Assert.Equal(new[] { "East wharf crane", "Ferry terminal", "Harbour depot", "Marina office", "North pump station" }, RowTitles());
        // A row's text is its visible texts joined by " | ", with the title first.
        Assert.Equal("North pump station | Check | 12 Beach Road, Devonport | 2024-10-21", Rows().Last());

        // The search box is the first shown EditText; the row count changes only after the typing
        // is handled, so PumpUntil waits up to 5000 ms.
        RunningApp.Type(RunningApp.FindView<EditText>(e => IsShown(e)), "quay");
        RunningApp.PumpUntil(() => RowTitles().Count == 2, 5000);
        // Neither matching title contains "quay", so the search looks beyond the title.
        Assert.Equal(new[] { "Ferry terminal", "Harbour depot" }, RowTitles());
        // The ✕ button clears the search, and all five rows come back.
        Tap("✕");
        RunningApp.PumpUntil(() => RowTitles().Count == 5, 5000);

        // the Filter screen: Status is one of Check, Overdue
        Tap(listing.Page.FilterBtn.NativeView);
        var filter = Assert.IsType<FilterPR>(AppConfig.Navigation.CurrentPresenter);
        // Picks Status as the first filter line's column; the next line checks the operator that
        // comes with it.
        Pick(filter.Page.FilterLines[0].HeaderPckr.NativeView, "Status");
        Assert.Equal("=", ((SyneLix.UI.SpinnerView)filter.Page.FilterLines[0].TypePckr.NativeView).Spinner.SelectedItem?.ToString());
        // A multiple choice picker: both values are ticked, then OK closes it (see Pick).
        Pick(filter.Page.FilterLines[0].ValuePckr.NativeView, "Check", "Overdue");
        // Apply goes back to the same listing presenter, so its model id still keys the stored
        // filters.
        Tap("Apply");
        Assert.Same(listing, AppConfig.Navigation.CurrentPresenter);
        // Only the rows whose Status is Check or Overdue remain: two of the five.
        Assert.Equal(new[] { "East wharf crane", "North pump station" }, RowTitles());
        // While a filter is set, the search box hint names the filtered column.
        Assert.Equal("Filter: Status", RunningApp.FindView<EditText>(e => IsShown(e)).Hint);

        // the filters are kept for the screen; clearing brings every row back
        Tap(listing.Page.FilterBtn.NativeView);
        // Reopening the Filter screen shows the stored values joined by ", ".
        Assert.Equal("Check, Overdue", ((SyneLix.UI.SpinnerView)Assert.IsType<FilterPR>(AppConfig.Navigation.CurrentPresenter)
            .Page.FilterLines[0].ValuePckr.NativeView).Spinner.SelectedItem?.ToString());
        Tap("Clear filters");
        // Clear filters returns to the listing with all five rows.
        Assert.Equal(5, RowTitles().Count);
        // The filters stored on the list for this screen's id are gone as well.
        Assert.Empty(DataSource.Get(SitesList).ReadFilters(listing.Model.Id));
    }

    [Fact]
    public void DetailShowsTheTappedRowAndItsButtonOpensTheFormWithTheRowsCode()
    {
        OpenSites();
        // Rows are found by title text, so the test does not depend on their position.
        Tap(RowView("North pump station"));
        Assert.IsType<DetailPR>(AppConfig.Navigation.CurrentPresenter);
        // Labels plus the row's values; S002 is North pump station's code.
        foreach (var shown in new[] { "Site", "Code", "S002", "North pump station", "12 Beach Road, Devonport", "Check", "Inspect this site" })
            Assert.NotNull(Shown(shown));

        // The form's controller is ready only after a delay, so the wait below allows up to 30 s.
        Tap("Start");
        var form = Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);
        RunningApp.PumpUntil(() => form.FormController != null, 30000);
        // The first "site" answer under the form's root holds the tapped row's code.
        Assert.Equal("S002", form.FormController.Instance.GetRoot().GetChild("site", 0).GetValue()?.GetDisplayText());
    }

    [Fact]
    public void TappingADetailLineBoundPastTheRowsCellsKeepsTheScreen()
    {
        OpenSites();
        Tap(RowView("North pump station"));
        var detail = Assert.IsType<DetailPR>(AppConfig.Navigation.CurrentPresenter);
        // an older design: the line's interaction takes its value from a column the list does not have
        var line = detail.Model.Layout.Controls.First(c => c.Type != DetailDesignControlType.spacer && c.Type != DetailDesignControlType.titleBar);
        // With the right button removed, only the deprecated interaction can act on a tap.
        line.RightBtn0 = null;
        // Column 99 is past the end of the row's cells, which is the case under test.
        line.DeprecatedInteraction = new ScreenDesignInteraction { InteractionType = InteractionType.None, InteractValueBind = 99 };
        detail.HandleTapped(0, "Site");
        Assert.Same(detail, AppConfig.Navigation.CurrentPresenter);
    }

    [Fact]
    public void DetailsAddressButtonShowsTheMapAtThePlaceThePhonesGeocoderKnows()
    {
        OpenSites();
        // Registers a place with these coordinates for the phone's geocoder. The address text
        // differs from the shown one in case and in the trailing 0624, and the pin must still land
        // there.
        RunningApp.Phone("place -36.8301 174.7952 12 beach road, devonport 0624");
        Tap(RowView("North pump station"));
        // Tapping the address line opens the map display screen.
        Tap("12 Beach Road, Devonport");
        Assert.IsType<MapDisplayPR>(AppConfig.Navigation.CurrentPresenter);
        // The marker appears only once the lookup finishes, so the test waits up to 10 s.
        RunningApp.PumpUntil(() => GoogleMap.Current.Markers.Count == 1, 10000);
        var pin = GoogleMap.Current.Markers.Single();
        Assert.Equal((-36.8301, 174.7952), (pin.Position.Latitude, pin.Position.Longitude));
    }

    [Fact]
    public void MappingPutsThePinsOfTheRowsOnTheMapAndOpensAPinsDetail()
    {
        RunningApp.SignedInAtStart();
        Tap("Sites map");
        var mapping = Assert.IsType<MappingPR>(AppConfig.Navigation.CurrentPresenter);
        var map = GoogleMap.Current;
        // The map belongs to the mapping screen's activity, not an earlier one.
        Assert.Same(Host.CurrentActivity, map.Activity);
        // five rows with a position; the two a few metres apart share a cluster marker at this zoom
        Assert.Equal(5, mapping.FilteredRows.Count);
        // Marker positions as "lat lon" with four decimals, the same form as the rows' position
        // cell.
        var pins = map.Markers.Select(m => $"{m.Position.Latitude:0.0000} {m.Position.Longitude:0.0000}").ToList();
        Assert.Equal(4, pins.Count);
        // Every marker position equals some row's cell 3, so the cluster marker sits on one of its
        // two rows.
        Assert.Subset(mapping.FilteredRows.Select(r => r.CellString(3)).ToHashSet(), pins.ToHashSet());

        // The crane's marker is found by its exact latitude.
        var crane = map.Markers.Single(m => m.Position.Latitude == -36.848);
        RunningApp.Pump(() => map.ClickMarker(crane));
        // The info window shows the row's title and address.
        Assert.Equal("East wharf crane | Tamaki Drive, Auckland", string.Join(" | ", Texts(map.InfoWindow)));
        // Tapping the info window opens that row's detail; S004 is the crane's code.
        RunningApp.Pump(map.ClickInfoWindow);
        Assert.IsType<DetailPR>(AppConfig.Navigation.CurrentPresenter);
        Assert.NotNull(Shown("S004"));
    }

    [Fact]
    public void AListChangedOnTheServerArrivesOnTheNextSyncAsItsChangesOnly()
    {
        // Sites is opened once before going back to the board, whose sync button is used below.
        OpenSites();
        RunningApp.SignedInAtStart();
        var board = Assert.IsType<IconBoardPR>(AppConfig.Navigation.CurrentPresenter);
        // The device's ETag for the list before the server copy changes; later steps compare
        // against it.
        var before = DataSource.Get(SitesList).ETag;
        // The server's data file sits in a "server" folder beside the app's data directory.
        var file = Path.Combine(Path.GetDirectoryName(Host.DataDirectory), "server", "providers", "1", "datasources", "sites.json");
        var original = File.ReadAllText(file);
        try
        {
            var json = JsonNode.Parse(original).AsObject();
            var rows = json["Rows"].AsArray();
            // Rows 1 and 2 are S002 and S003: S002's status cell becomes Fixed, S003 is removed
            // and S006 is added.
            rows[1][5] = "Fixed";
            rows.RemoveAt(2);
            rows.Add(new JsonArray("S006", "Container yard", "2 Fergusson Drive, Auckland", "-36.8440 174.7800", "2024-12-20", "OK"));
            File.WriteAllText(file, json.ToJsonString());

            // the server answers the device's ETag with what changed since
            using (var client = new JsonServiceClient(RunningApp.ApiUrl))
            {
                // Asks the server directly with the old ETag, as the app's sync would.
                var answer = client.Post<DataSourceTxResponse>("datasources", new DataSourceTx
                {
                    AccessKey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id),
                    Ids = new List<Guid> { SitesList },
                    DataSourceTags = new List<EntityTag> { new EntityTag { Id = SitesList, ETag = before } },
                }).Updateds.Single();
                // No full item list comes back, only the changes.
                Assert.Null(answer.ItemsJsv);
                // The changed S002 comes back among the new items, beside the added S006.
                Assert.Equal(new[] { "S002", "S006" }, answer.NewItemsJsv.FromJsv<List<RowData>>().Select(r => r.CellString(0)));
                Assert.Equal(new[] { "S003" }, answer.DeletedItems);
            }

            // the next sync (the title bar's sync button) brings them in
            Tap(board.Page.NavBar.LeftBtn1.NativeView);
            // The sync has finished once the stored ETag differs from the earlier one.
            RunningApp.PumpUntil(() => DataSource.Get(SitesList).ETag != before, 30000);
            OpenSites();
            Assert.Equal(new[] { "Container yard", "East wharf crane", "Ferry terminal", "Harbour depot", "North pump station" }, RowTitles());
            // S002 keeps its other cells; only its status changed.
            Assert.Contains("North pump station | Fixed | 12 Beach Road, Devonport | 2024-10-21", Rows());
        }
        finally
        {
            // Restores the server file, then syncs until the ETag is back to the first one, so
            // later tests see the original five sites.
            File.WriteAllText(file, original);
            RunningApp.SignedInAtStart();
            Tap(board.Page.NavBar.LeftBtn1.NativeView);
            RunningApp.PumpUntil(() => DataSource.Get(SitesList).ETag == before, 30000);
        }
    }

    [Fact]
    public void AListDownloadedAgainAsColumnShardsLoadsTheNewRowsAndCountsThem()
    {
        RunningApp.SignedInAtStart();
        var id = Guid.NewGuid();
        // Two columns, Code and Name, serialized as JSV in the form the download carries them.
        var headers = new List<HeaderConfig> { new HeaderConfig { Name = "Code" }, new HeaderConfig { Name = "Name" } }.ToJsv();
        // Builds a download for the same list id, whose rows arrive as one JSV list per column.
        DataSourceData Download(params string[][] columns) => new DataSourceData
        {
            Id = id, ProviderId = AppConfig.Provider.Id, Name = "Shards", HeadersJsv = headers,
            ShardedJsvColumns = columns.Select(c => c.ToList().ToJsv()).ToList(),
        };
        try
        {
            // The rows of the first, two-row download are loaded, so old rows are in memory when
            // the second download arrives.
            DataSource.FromDownload(Download(new[] { "A1", "A2" }, new[] { "Old one", "Old two" }), CoreTime.UtcNow, 5);
            DataSource.Get(id).LoadRows(new List<int> { 0, 1 }, false);
            // The second download carries three rows with new values under the same id.
            DataSource.FromDownload(Download(new[] { "B1", "B2", "B3" }, new[] { "New one", "New two", "New three" }), CoreTime.UtcNow, 5);

            var list = DataSource.Get(id);
            list.LoadRows(new List<int> { 0, 1 }, false);
            // After reloading, the rows are the new ones, not the two from before, and the count
            // is three.
            Assert.Equal(new[] { "New one", "New two", "New three" }, list.Rows.Select(r => r.CellString(1)));
            Assert.Equal(3, list.RowCount);
        }
        finally
        {
            // Removes the list made for this test; the ?. covers a list that was never stored.
            DataSource.Get(id)?.Delete();
        }
    }

    /// <summary>
    /// Starts at the board and opens Sites, returning the listing presenter, which must now be
    /// current.
    /// </summary>
    static ListingPR OpenSites()
    {
        RunningApp.SignedInAtStart();
        Tap("Sites");
        return Assert.IsType<ListingPR>(AppConfig.Navigation.CurrentPresenter);
    }

    /// <summary>
    /// A view counts as shown only if it and every ancestor that is a View are Visible; a Gone or
    /// Invisible parent hides it.
    /// </summary>
    static bool IsShown(View view)
    {
        for (var v = view; v != null; v = v.Parent as View)
        {
            if (v.Visibility != ViewStates.Visible)
                return false;
        }
        return true;
    }

    /// <summary>The text view showing exactly this text on the current screen, or null.</summary>
    static TextView Shown(string text) => RunningApp.FindView<TextView>(t => t.Text == text && IsShown(t));

    /// <summary>
    /// Taps the shown text view with exactly this text, failing with a message that names the text
    /// if none is shown.
    /// </summary>
    static void Tap(string text)
    {
        var view = Shown(text);
        Assert.True(view != null, $"no \"{text}\" on the screen");
        Tap(view);
    }

    /// <summary>
    /// Each tap is pumped so the app handles it before the test goes on.
    /// </summary>
    static void Tap(View view) => RunningApp.Pump(() => Host.Tap(view));

    /// <summary>Opens a picker and picks these items (a multiple choice picker: then OK).</summary>
    static void Pick(View picker, params string[] items)
    {
        // The spinner inside the SpinnerView is tapped to open its dialog, which must then be the
        // top dialog.
        Tap(((SyneLix.UI.SpinnerView)picker).Spinner);
        var dialog = Assert.IsType<AlertDialog>(Host.TopDialog);
        foreach (var item in items)
            RunningApp.Pump(() => dialog.PerformItemClick(Array.IndexOf(dialog.Items, item)));
        // Only a multiple choice dialog has checked items, and it gets OK (button -1); a single
        // choice picker gets no button click.
        if (dialog.CheckedItems != null)
            RunningApp.Pump(() => dialog.PerformButtonClick(-1));
    }

    /// <summary>
    /// Depth first, in child order, yielding each visible text view's non-empty text and skipping
    /// any subtree under an invisible view.
    /// </summary>
    static IEnumerable<string> Texts(View view)
    {
        if (view == null || view.Visibility != ViewStates.Visible)
            yield break;
        if (view is TextView t && t.Text.Length > 0)
            yield return t.Text;
        if (view is ViewGroup g)
            for (var i = 0; i < g.ChildCount; i++)
                foreach (var text in Texts(g.GetChildAt(i)))
                    yield return text;
    }

    static List<View> RowViews()
    {
        // The first shown adapter view is taken as the list; if none is shown, there are no rows.
        var list = RunningApp.FindView<AdapterView>(l => IsShown(l));
        var rows = new List<View>();
        // Hidden children are left out.
        for (var i = 0; list != null && i < list.ChildCount; i++)
            if (list.GetChildAt(i).Visibility == ViewStates.Visible)
                rows.Add(list.GetChildAt(i));
        return rows;
    }

    static List<string> Rows() => RowViews().Select(r => string.Join(" | ", Texts(r))).ToList();

    /// <summary>
    /// A row's title is its first visible text, or null if it has none.
    /// </summary>
    static List<string> RowTitles() => RowViews().Select(r => Texts(r).FirstOrDefault()).ToList();

    /// <summary>
    /// Single fails when no row, or more than one row, has this title.
    /// </summary>
    static View RowView(string title) => RowViews().Single(r => Texts(r).FirstOrDefault() == title);
}
