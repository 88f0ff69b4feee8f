/*
 * Drives the signed-in app through its task screens. Each test writes task records as JSON files
 * under the server's data folder, syncs, and then acts through presenters and native views by
 * pumping the app's message loop. Results are read back both from the phone's database (AppTask,
 * TaskActivity) and from the server's files (OnServer). Because the tests share the running app
 * and the server folder, every test removes its tasks in a finally block, and Remove syncs again
 * so the phone drops them too. Most waits are PumpUntil calls that also require TransferWorker to
 * be idle, so a status change and the upload it starts have both finished.
 */
using Android.StandIn;
using Android.Widget;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using Synotec.Stubs.Server;
using AppTask = Synotec.Mobile.Models.Task;

namespace Synotec.Tests;

/// <summary>
/// Tasks through the running app against the backend stand-in: the list, the status rules of the task
/// details (claim, reject, complete, auto-complete), the task sync and the task files. Each test puts
/// its own tasks in the server's data folder and takes them out again.
/// </summary>
[Collection("App")]
public class TaskTests
{
    /// <summary>
    /// Fixed ids that the tests put into task records: the two users' ids, a form id and a document
    /// key.
    /// </summary>
    private static readonly Guid Alex = Guid.Parse("7e1c0e00-0000-4000-8000-000000000101");
    private static readonly Guid Sam = Guid.Parse("7e1c0e00-0000-4000-8000-000000000102");
    private static readonly Guid SiteInspection = Guid.Parse("7e1c0a00-0000-4000-8000-000000000002");
    private static readonly Guid SafetyNotesKey = Guid.Parse("7e1c0c00-0000-4000-8000-0000000000a1");

    [Fact]
    public void TasksListShowsTheUsersTasksWithDueAndOverdueCounts()
    {
        RunningApp.SignedInAtStart();
        Sync();
        // The counts are read before any task is added, so the later check is relative to whatever
        // tasks already exist.
        var (due, overdue) = BannerCounts();
        var soon = NewTask("Check the slipway winch");
        // CompleteBy is two days in the past, which puts this task among the overdue ones.
        var late = NewTask("Replace the buoy light", t => t.CompleteBy = DateTime.UtcNow.AddDays(-2));
        try
        {
            Sync();
            RunningApp.Pump(() => Host.Tap(RunningApp.FindView<Button>(b => b.Text == "Tasks")));
            var list = Assert.IsType<TasksPR>(AppConfig.Navigation.CurrentPresenter);
            Assert.Equal("Assigned", list.Model.Single(t => t.Id == soon.Id).ClaimedStatus);
            Assert.Equal("Overdue", list.Model.Single(t => t.Id == late.Id).ClaimedStatus);
            RunningApp.Pump(() => Host.Tap(RunningApp.FindView<TextView>(v => v.Text == soon.Name)));
            Assert.Equal(soon.Id, Assert.IsType<TaskDetailsPR>(AppConfig.Navigation.CurrentPresenter).Model.Id);

            // BannerCounts needs the icon board as the current presenter, so the app is returned
            // to its signed-in start first. Two more tasks are due, and one more of them is
            // overdue.
            RunningApp.SignedInAtStart();
            Assert.Equal((due + 2, overdue + 1), BannerCounts());
        }
        finally
        {
            Remove(soon, late);
        }
    }

    [Fact]
    public void TaskSyncAddsUpdatesAndDeletesTasksPageByPage()
    {
        RunningApp.SignedInAtStart();
        var settings = Path.Combine(RunningApp.ServerData, "server.json");
        var saved = File.ReadAllText(settings);
        var one = NewTask("Paint the bollards");
        var two = NewTask("Sweep the jetty");
        try
        {
            // One task per answer: both arrive only if the app asks again while HasMoreTasks.
            var paged = System.Text.Json.Nodes.JsonNode.Parse(saved)!;
            // With a page size of 1, each sync answer holds a single task. The original settings
            // text is kept in saved and written back in the finally block.
            paged["TaskPageSize"] = 1;
            File.WriteAllText(settings, paged.ToJsonString());
            Sync();
            Assert.Equal("Paint the bollards", AppTask.Get(one.Id).Name);
            Assert.NotNull(AppTask.Get(two.Id));

            one.Name = "Paint the bollards yellow";
            one.Activities.Add(new TaskActivityRecord { SeqNo = 2, ActivityType = "Instruction", Details = "Photograph them." });
            Save(one);
            Sync();
            Assert.Equal("Paint the bollards yellow", AppTask.Get(one.Id).Name);
            // The activity from NewTask (SeqNo 1) and the one added here (SeqNo 2) both arrive, in
            // sequence order.
            Assert.Equal(new[] { 1, 2 }, TaskActivity.GetActivities(one.Id).Select(a => a.SeqNo));

            // Deleting the task's file on the server is enough for the next sync to delete the
            // task and its activities on the phone.
            File.Delete(TaskPath(two.Id));
            Sync();
            Assert.Null(AppTask.Get(two.Id));
            Assert.Empty(TaskActivity.GetActivities(two.Id));
            Assert.NotNull(AppTask.Get(one.Id));
        }
        finally
        {
            File.WriteAllText(settings, saved);
            Remove(one, two);
        }
    }

    [Fact]
    public void ClaimTakesAnOpenTaskAndIsRefusedOnceSomeoneElseHasIt()
    {
        RunningApp.SignedInAtStart();
        // Assigned to TaskCommon.FirstToClaimId with UserMustClaim set, so the details screen
        // shows the claim header.
        var open = NewTask("Inspect the fuel dock", t => { t.AppUserId = TaskCommon.FirstToClaimId; t.UserMustClaim = true; });
        var taken = NewTask("Inspect the boat ramp", t => { t.AppUserId = TaskCommon.FirstToClaimId; t.UserMustClaim = true; });
        try
        {
            Sync();
            var details = OpenTask(open.Id);
            Assert.True(details.Page.ClaimHeader.Visible);
            Tap(details.Page.Claim);
            // Claiming changes the local status at once. The wait also covers the upload, so the
            // server file can be checked afterwards.
            RunningApp.PumpUntil(() => AppTask.Get(open.Id).Status == TaskStatus.Accepted && !TransferWorker.IsRunning, 30000);
            Assert.Equal((Alex, "Accepted"), (OnServer(open.Id).AppUserId, OnServer(open.Id).Status));

            // Sam claims the other one on the server before alex's phone hears of it.
            var other = OnServer(taken.Id);
            // The server record is changed directly, so the phone still sees the task as open when
            // it claims it.
            other.AppUserId = Sam;
            other.Status = "Accepted";
            Save(other);
            details = OpenTask(taken.Id);
            Tap(details.Page.Claim);
            // The refusal comes back from the server as a dialog, which must be dismissed with OK
            // before the task is dropped.
            RunningApp.PumpUntil(() => DialogTexts().Contains("This task has already been claimed by someone else."), 30000);
            TapInDialog("OK");
            // Refused: the task is rejected here, and the sync that follows drops it.
            RunningApp.PumpUntil(() => AppTask.Get(taken.Id) == null && !TransferWorker.IsRunning, 30000);
            Assert.Equal(Sam, OnServer(taken.Id).AppUserId);
        }
        finally
        {
            Remove(open, taken);
        }
    }

    [Fact]
    public void RejectAsksForAReasonAndSendsItWithTheStatus()
    {
        RunningApp.SignedInAtStart();
        var task = NewTask("Service the crane", t => t.UserCanReject = true);
        try
        {
            Sync();
            var details = OpenTask(task.Id);
            // The first tap only reveals the reason box. The status stays Sent until a reason is
            // given and Reject is tapped again.
            Tap(details.Page.Reject);
            Assert.True(details.Page.RejectReason.Visible);
            Assert.Equal(TaskStatus.Sent, AppTask.Get(task.Id).Status);

            RunningApp.Type(RunningApp.FindView<EditText>(e => e.Hint == "Reason for rejecting"), "The crane is out of service");
            Tap(details.Page.Reject);
            RunningApp.PumpUntil(() => OnServer(task.Id).Status == "Rejected" && !TransferWorker.IsRunning, 30000);
            // The reason typed on the phone is stored on the server with the Rejected status.
            Assert.Equal("The crane is out of service", OnServer(task.Id).StatusReason);
            Assert.Equal(TaskStatus.Rejected, AppTask.Get(task.Id).Status);
            // After rejecting, the details screen is closed.
            Assert.IsNotType<TaskDetailsPR>(AppConfig.Navigation.CurrentPresenter);
        }
        finally
        {
            Remove(task);
        }
    }

    [Fact]
    public void CompleteAsksFirstThenSendsTheStatusAndDropsTheTask()
    {
        RunningApp.SignedInAtStart();
        var task = NewTask("Check the mooring lines", t => t.Activities.Add(
            new TaskActivityRecord { SeqNo = 2, ActivityType = "FillOutForm", Details = "Inspect if you like.", RelatedId = SiteInspection, IsOptional = true }));
        try
        {
            Sync();
            var details = OpenTask(task.Id);
            // With no activity done yet, Complete changes nothing and the status stays Sent.
            Tap(details.Page.Complete);
            Assert.Equal(TaskStatus.Sent, AppTask.Get(task.Id).Status);

            // The form step opens the form on the entry made for it.
            Tap(details.Page.Activities[1].CheckBox);
            var form = Assert.IsType<FormPR>(AppConfig.Navigation.CurrentPresenter);
            RunningApp.PumpUntil(() => form.FormEntry != null, 30000);
            Assert.Equal(TaskActivity.Get(task.Id, 2).OutcomeId, form.FormEntry.Id);

            // Opening the form left the details screen, so it is opened again.
            details = OpenTask(task.Id);
            // Ticking the first activity moves the task to InProgress.
            Tap(details.Page.Activities[0].CheckBox);
            Assert.Equal(TaskStatus.InProgress, AppTask.Get(task.Id).Status);
            Tap(details.Page.Complete);
            // From InProgress, Complete asks for confirmation before sending anything.
            Assert.Contains("Complete task?", DialogTexts());
            TapInDialog("Yes");
            RunningApp.PumpUntil(() => AppTask.Get(task.Id) == null && !TransferWorker.IsRunning, 30000);
            var sent = OnServer(task.Id);
            Assert.Equal("Completed", sent.Status);
            Assert.True(sent.CompleteTime > DateTime.UtcNow.AddMinutes(-5));
            // The optional form step was never ticked, so it reaches the server as incomplete,
            // while the instruction is complete.
            Assert.Equal(new[] { true, false }, sent.Activities.Select(a => a.IsComplete));
        }
        finally
        {
            Remove(task);
        }
    }

    [Fact]
    public void WorkingThroughATaskCompletesItByItself()
    {
        RunningApp.SignedInAtStart();
        var task = NewTask("Inspect the pump room", t =>
        {
            t.UserCanReject = true;
            t.AutoComplete = true;
            t.Activities.Add(new TaskActivityRecord { SeqNo = 2, ActivityType = "ReadDoc", Details = "Read the safety notes.", RelatedId = SafetyNotesKey });
        });
        try
        {
            Sync();
            // The document must be on the phone before the ReadDoc step can open it.
            RunningApp.PumpUntil(() => DocDefinition.GetLatest(SafetyNotesKey)?.IsFileDownloaded == true, 30000);
            var details = OpenTask(task.Id);
            Tap(details.Page.Accept);
            Assert.Equal(TaskStatus.Accepted, AppTask.Get(task.Id).Status);

            Tap(details.Page.Activities[0].CheckBox);
            // Ticking the ReadDoc step sends an outside view request for a PDF. A cancelled result
            // still leaves the step complete.
            Tap(details.Page.Activities[1].CheckBox);
            var view = Host.ExternalRequests.Last();
            Assert.Equal(Android.Content.Intent.ActionView, view.Intent.Action);
            Assert.Equal("application/pdf", view.Intent.Type);
            RunningApp.Pump(() => Host.DeliverResult(Android.App.Result.Canceled, null));
            Assert.True(TaskActivity.GetActivities(task.Id).All(a => a.IsComplete));

            // No Complete tap is made: after LeftBtn0 the task leaves the phone and reaches the
            // server as Completed.
            Tap(details.Page.NavBar.LeftBtn0);
            RunningApp.PumpUntil(() => AppTask.Get(task.Id) == null && !TransferWorker.IsRunning, 30000);
            Assert.Equal("Completed", OnServer(task.Id).Status);
        }
        finally
        {
            Remove(task);
        }
    }

    [Fact]
    public void TaskFilesDownloadInPartsAndOpen()
    {
        RunningApp.SignedInAtStart();
        // The 250 KiB file is filled from a Random with a fixed seed, so its content is the same
        // on every run.
        var plan = new byte[250 * 1024];
        new Random(7).NextBytes(plan);
        var task = NewTask("Survey the breakwater", t => t.Files = new List<TaskFileRecord>
        {
            new() { Name = "survey-notes.txt", Desc = "Notes" },
            new() { Name = "breakwater-plan.bin", Desc = "Plan", OnDemand = true },
        });
        // The server keeps a task's files in a folder named like the task's JSON file without
        // ".json".
        Directory.CreateDirectory(TaskFolder(task.Id));
        File.WriteAllText(Path.Combine(TaskFolder(task.Id), "survey-notes.txt"), "Walk the breakwater at low tide.");
        File.WriteAllBytes(Path.Combine(TaskFolder(task.Id), "breakwater-plan.bin"), plan);
        try
        {
            Sync();
            var local = AppTask.Get(task.Id);
            Assert.Equal("Walk the breakwater at low tide.", File.ReadAllText(local.GetFilePath("survey-notes.txt")));
            // The on-demand file is not fetched by the sync, while the other file is.
            Assert.False(File.Exists(local.GetFilePath("breakwater-plan.bin")));

            var details = OpenTask(task.Id);
            Tap(details.Page.NavBar.RightBtn1);
            Assert.IsType<TaskFilesPR>(AppConfig.Navigation.CurrentPresenter);
            // The request count is taken before the taps, so the check below counts only the one
            // new request.
            var requests = Host.ExternalRequests.Count;
            // The first tap, before the file exists, gives the "not downloaded yet" toast. The
            // wait below then expects the file to arrive and to match the original bytes.
            RunningApp.Pump(() => Host.Tap(RunningApp.FindView<TextView>(v => v.Text == "breakwater-plan.bin")));
            Assert.Equal("The file has not been downloaded yet. Please try again shortly.", Host.Toasts.Last());
            RunningApp.PumpUntil(() => File.Exists(local.GetFilePath("breakwater-plan.bin")) && !TransferWorker.IsRunning, 30000);
            Assert.Equal(plan, File.ReadAllBytes(local.GetFilePath("breakwater-plan.bin")));

            // Once the file is on the phone, the same tap opens it with one outside view request.
            RunningApp.Pump(() => Host.Tap(RunningApp.FindView<TextView>(v => v.Text == "breakwater-plan.bin")));
            Assert.Equal(requests + 1, Host.ExternalRequests.Count);
            Assert.Equal(Android.Content.Intent.ActionView, Host.ExternalRequests.Last().Intent.Action);
            RunningApp.Pump(() => Host.DeliverResult(Android.App.Result.Canceled, null));
        }
        finally
        {
            Remove(task);
        }
    }

    /// <summary>A task of alex's in the server's data: due in three days, one instruction, no place to be at.</summary>
    private static TaskRecord NewTask(string name, Action<TaskRecord> change = null)
    {
        var task = new TaskRecord
        {
            Id = Guid.NewGuid(),
            Name = name,
            AppUserId = Alex,
            StartBy = DateTime.UtcNow.AddDays(-1),
            CompleteBy = DateTime.UtcNow.AddDays(3),
            Activities = new List<TaskActivityRecord> { new() { SeqNo = 1, ActivityType = "Instruction", Details = "Sign in at the gate." } },
        };
        // The change is applied before Save, so it ends up in the server file that the next sync
        // reads.
        change?.Invoke(task);
        Save(task);
        return task;
    }

    /// <summary>
    /// For example, an id whose "N" form is 32 hex digits gives providers/1/tasks/test-&lt;32 hex
    /// digits&gt;.json under the server data folder.
    /// </summary>
    private static string TaskPath(Guid id) => TaskFolder(id) + ".json";

    private static string TaskFolder(Guid id) => Path.Combine(RunningApp.ServerData, "providers", "1", "tasks", "test-" + id.ToString("N"));

    private static void Save(TaskRecord task) => DataStore.WriteJson(TaskPath(task.Id), task);

    private static TaskRecord OnServer(Guid id) => DataStore.ReadJson<TaskRecord>(TaskPath(id));

    /// <summary>Takes the tasks off the server and syncs, so the phone drops them too.</summary>
    private static void Remove(params TaskRecord[] tasks)
    {
        foreach (var task in tasks)
        {
            // File.Delete does not throw for a missing file, so tasks whose file a test already
            // deleted can be passed here too.
            File.Delete(TaskPath(task.Id));
            if (Directory.Exists(TaskFolder(task.Id)))
                Directory.Delete(TaskFolder(task.Id), true);
        }
        // The sync after the deletions is what makes the phone drop the tasks.
        Sync();
    }

    /// <summary>A full sync, as the Settings screen's "Check for updates" starts it, run to its end.</summary>
    private static void Sync()
    {
        // The worker is idle before the sync starts, so the completion callback belongs to this
        // run. Each wait allows 60 seconds.
        RunningApp.PumpUntil(() => !TransferWorker.IsRunning, 60000);
        var done = false;
        RunningApp.Pump(() => TransferWorker.CheckForUpdates(() => done = true, false, true));
        RunningApp.PumpUntil(() => done && !TransferWorker.IsRunning, 60000);
    }

    private static TaskDetailsPR OpenTask(Guid id)
    {
        // Resetting to the signed-in start first means the navigation does not depend on the
        // screen the previous step left open.
        RunningApp.SignedInAtStart();
        RunningApp.Pump(() => AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.TaskDetail, id)));
        return Assert.IsType<TaskDetailsPR>(AppConfig.Navigation.CurrentPresenter);
    }

    private static void Tap(VVisualElement element) => RunningApp.Pump(() => Host.Tap(element.NativeView));

    /// <summary>The texts of the dialog on top (the app's dialogs show title, message and choices as views).</summary>
    private static List<TextView> DialogViews()
    {
        // This is a depth-first walk with an explicit stack. The children are pushed last to
        // first, so they are popped in their on-screen order. If no AlertDialog is on top, the
        // list is empty.
        var views = new List<TextView>();
        var stack = new Stack<Android.Views.View>();
        if ((Host.TopDialog as Android.App.AlertDialog)?.View is { } root)
            stack.Push(root);
        while (stack.Count > 0)
        {
            var view = stack.Pop();
            if (view is TextView text)
                views.Add(text);
            if (view is Android.Views.ViewGroup group)
                for (var i = group.ChildCount - 1; i >= 0; i--)
                    stack.Push(group.GetChildAt(i));
        }
        return views;
    }

    private static List<string> DialogTexts() => DialogViews().Select(v => v.Text).ToList();

    private static void TapInDialog(string choice)
    {
        // First throws if no text in the dialog equals the choice exactly.
        var view = DialogViews().First(v => v.Text == choice);
        RunningApp.Pump(() => Host.Tap(view));
    }

    /// <summary>The icon board's banner: "N tasks outstanding", "M overdue" (or when the next is due: none overdue).</summary>
    private static (int Due, int Overdue) BannerCounts()
    {
        // IsType fails unless the icon board is the current presenter.
        var page = Assert.IsType<IconBoardPR>(AppConfig.Navigation.CurrentPresenter).Page;
        // Leading takes the first word as a number, or 0 if it is not one. "3 tasks outstanding"
        // gives 3, and a due-date text gives 0 overdue.
        static int Leading(string text) => int.TryParse(text.Split(' ')[0], out var n) ? n : 0;
        return (Leading(page.TasksTitle.Text), Leading(page.TasksDetails.Text));
    }
}
