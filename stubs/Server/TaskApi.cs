// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// What a signed-in user does to a task: taskclaim, taskreassign and taskupdate. Each changes the
/// task's file in the data folder, so the change shows in the next tasksearch of every user.
/// </summary>
public sealed class TaskApi
{
    private static readonly string[] Statuses = { "Sent", "Accepted", "Rejected", "InProgress", "Completed" };

    private readonly DataStore _store;
    private readonly Accounts _accounts;

    public TaskApi(DataStore store, Accounts accounts)
    {
        _store = store;
        _accounts = accounts;
    }

    /// <summary>
    /// PUT taskclaim: the first user to claim a task offered to everyone (or a task of their own
    /// that must be claimed) gets it, Accepted; anyone later is told no (Success false).
    /// </summary>
    public async Task<IResult> Claim(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<TaskClaimWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var user = caller.User;
        var claimed = _store.ChangeTask(caller.Provider.Id, tx.TaskId, task =>
        {
            if (task.AppUserId == user.AppUserId)
            {
                // Already the caller's: claimed now if it still waits for it.
                if (Is(task, "Sent"))
                {
                    task.Status = "Accepted";
                }
                return true;
            }
            if ((task.AppUserId != ContentApi.FirstToClaimId && task.AppUserId != ContentApi.FirstAvailableId) || !Is(task, "Sent"))
            {
                return false;
            }
            task.AppUserId = user.AppUserId;
            task.Status = "Accepted";
            return true;
        });
        return Wire.Json(new TaskClaimResponseWire { Success = claimed });
    }

    /// <summary>
    /// PUT taskreassign: without ReassignTo, the users of the organisation the task can go to;
    /// with it, hands the caller's task (if it may be reassigned) to that user as a new, Sent task.
    /// </summary>
    public async Task<IResult> Reassign(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<TaskReassignWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var demoLoginId = _store.Settings().DemoLoginId;
        var others = _store.Users()
            .Where(u => u.Providers.Contains(caller.Provider.Id) && u.UserId != caller.User.UserId
                && !string.Equals(u.LoginId, demoLoginId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (tx.ReassignTo == null)
        {
            var task = _store.Tasks(caller.Provider.Id).Select(t => t.Task).FirstOrDefault(t => t.Id == tx.TaskId);
            var users = task != null && task.AppUserId == caller.User.AppUserId && task.UserCanReassign == true
                ? others.OrderBy(u => u.FirstName).ThenBy(u => u.LastName)
                    .Select(u => new KeyValueWire { Key = u.AppUserId.ToString(), Val = $"{u.FirstName} {u.LastName}".Trim() })
                    .ToList()
                : new List<KeyValueWire>();
            return Wire.Json(new TaskReassignResponseWire { AvailableUsers = users });
        }
        var to = others.FirstOrDefault(u => u.AppUserId == tx.ReassignTo.Value);
        var done = to != null && _store.ChangeTask(caller.Provider.Id, tx.TaskId, task =>
        {
            if (task.AppUserId != caller.User.AppUserId || task.UserCanReassign != true || Is(task, "Completed"))
            {
                return false;
            }
            task.AppUserId = to.AppUserId;
            task.Status = "Sent";
            task.StatusReason = null;
            task.StartTime = null;
            task.UserNotes = tx.UserNotes;
            return true;
        });
        return Wire.Json(new TaskReassignResponseWire { Success = done });
    }

    /// <summary>
    /// POST taskupdate: the status, times, notes and activity progress of the caller's task. A
    /// task offered to the first available user becomes the caller's. Updates of a task that is no
    /// longer the caller's (reassigned, claimed by someone else, deleted) change nothing: the
    /// caller's next tasksearch drops it.
    /// </summary>
    public async Task<IResult> Update(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<TaskUpdateWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var data = tx.Task ?? throw ApiException.BadRequest("The task is required.");
        var status = Statuses.FirstOrDefault(s => string.Equals(s, data.Status, StringComparison.OrdinalIgnoreCase))
            ?? throw ApiException.BadRequest($"{data.Status} is not a task status the app sets.");
        _store.ChangeTask(caller.Provider.Id, data.Id, task =>
        {
            if (task.AppUserId == ContentApi.FirstAvailableId)
            {
                task.AppUserId = caller.User.AppUserId;
            }
            if (task.AppUserId != caller.User.AppUserId || Is(task, "Completed"))
            {
                return false;
            }
            task.Status = status;
            task.StatusReason = string.IsNullOrEmpty(data.StatusReason) ? null : data.StatusReason;
            task.UserNotes = string.IsNullOrEmpty(data.UserNotes) ? null : data.UserNotes;
            task.StartTime = Done(data.StartTime) ? Wire.ToUtc(data.StartTime) : null;
            task.CompleteTime = status == "Completed" ? Wire.ToUtc(data.CompleteTime) : null;
            if (status == "Completed" && (data.ActualCompleteLat != 0 || data.ActualCompleteLon != 0))
            {
                task.ActualCompleteLat = data.ActualCompleteLat;
                task.ActualCompleteLon = data.ActualCompleteLon;
            }
            foreach (var progress in data.Activities ?? new List<TaskActivityUpdateWire>())
            {
                var activity = task.Activities?.FirstOrDefault(a => a.SeqNo == progress.SeqNo);
                if (activity == null)
                {
                    continue;
                }
                activity.OutcomeId = progress.OutcomeId;
                activity.IsComplete = Done(progress.CompleteTime);
                activity.CompleteTime = activity.IsComplete ? Wire.ToUtc(progress.CompleteTime) : null;
            }
            return true;
        });
        return Wire.Json(new StatusResponseWire());
    }

    private static bool Is(TaskRecord task, string status)
    {
        return string.Equals(task.Status, status, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// As the app counts an activity complete (and a task started): a time within the last year;
    /// never-set times are the minimum date and unticked ones are put two years back.
    /// </summary>
    private static bool Done(DateTime time)
    {
        return Wire.ToUtc(time) > DateTime.UtcNow.AddYears(-1);
    }
}
