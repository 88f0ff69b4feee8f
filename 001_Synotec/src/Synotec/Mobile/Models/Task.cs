/*
 * Stores tasks that a provider assigns to the app user in the local LiteDB database, and derives
 * the status, colour and date text that the UI shows for them. FromDownload merges a downloaded
 * TaskData into the stored Task and its TaskActivity rows, fetches or creates the forms, form
 * entries and documents those activities refer to, and queues the task's files for download. ToDTO
 * sends progress back, and Delete removes a task with its activities and any unfinished form
 * entries that no other active task uses. Task files are kept under DataDirectory, and GetFilePath
 * rejects names that resolve outside it.
 */
using System;
using System.IO;
using System.Linq;
using LiteDB;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common;
using ServiceStack.Text;
using ServiceStack;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile.Utils;
using Synotec.Common.ServiceModel;
using System.Collections.Generic;
using Synotec.Common.Utils;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Models
{
    /// <summary>
    /// A task sent from a provider to an app user
    /// </summary>
    public class Task : IDisplayable
    {
        [BsonId]
        public Guid Id { get; set; }
        public int ProviderId { get; set; }
        public Guid AppUserId { get; set; }
        public string Name { get; set; }
        public string ExternalId { get; set; }
        public TaskStatus Status { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// Serialized JSV form of the file list. It is stored in the database, while Files is
        /// ignored by BSON.
        /// </summary>
        public string FilesJsv { get; set; }

        public DateTime StartBy { get; set; }
        public DateTime CompleteBy { get; set; }
        public string CompleteAtText { get; set; }
        public double CompleteAtLat { get; set; }
        public double CompleteAtLon { get; set; }
        public int PerformWithin { get; set; }
        public string AdditionalInfo { get; set; }
        public string UserNotes { get; set; }
        public bool UserCanReject { get; set; }
        public bool UserMustClaim { get; set; }
        public bool UserCanReassign { get; set; }
        public bool DisableNotes { get; set; }
        public bool AutoComplete { get; set; }

        public string StatusReason { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompleteTime { get; set; }
        public double ActualCompleteLat { get; set; }
        public double ActualCompleteLon { get; set; }
        public string ETag { get; set; }

        /// <summary>
        /// Cache for Files, filled on first read.
        /// </summary>
        List<TaskFileData> _files;
        [BsonIgnore]
        public List<TaskFileData> Files 
        {
            // Parses FilesJsv once and reuses the list afterwards, so a later change to FilesJsv
            // is not seen on the same instance. A null FilesJsv parses as "[]" and gives an empty
            // list rather than null.
            get
            {
                if (_files == null)
                    _files = (FilesJsv ?? "[]").FromJsv<List<TaskFileData>>();
                return _files;
            }
        }

        public override string ToString() => Name + "\n" + StartByText + "\n" + CompleteByText;

        /// <summary>
        /// CompleteBy is converted to UTC before it is compared with the current UTC time.
        /// </summary>
        [BsonIgnore]
        public bool IsOverdue => CoreTime.UtcNow > CompleteBy.ToUniversalTime();

        [BsonIgnore]
        public string SubHeading => ClaimedStatus;

        [BsonIgnore]
        public string ClaimedStatus
        {
            // The checks run in a fixed order, so earlier rules win. For example, a task that must
            // be claimed, is still Sent and is past CompleteBy shows Unclaimed, not Overdue. An
            // InProgress task never shows Overdue.
            get
            { 
                if(UserMustClaim && Status == TaskStatus.Sent)
                    return AppStrings.Current.Unclaimed;
                if (Status == TaskStatus.InProgress)
                    return AppStrings.Current.Started;
                if (IsOverdue)
                    return AppStrings.Current.Overdue;                    
                return AppStrings.Current.Assigned;
            }
        }
        [BsonIgnore]
        public string ClaimedColour
        {
            // Picks the colour by comparing ClaimedStatus with the same localized strings, so it
            // has to stay in step with ClaimedStatus. Any other text falls through to the dark
            // text colour.
            get 
            {
                if (ClaimedStatus == AppStrings.Current.Overdue)
                    return AppConfig.Styles.Color_Overdue;
                if (ClaimedStatus == AppStrings.Current.Unclaimed)
                    return AppConfig.Styles.Color_DefaultBg1;
                if (ClaimedStatus == AppStrings.Current.Assigned)
                    return "#127DF7";
                if (ClaimedStatus == AppStrings.Current.Started)
                    return AppConfig.Styles.Color_GreenBtnBg;
                return AppConfig.Styles.Color_TextDark;
            }
        }


        [BsonIgnore]
        public string StartByTimeText
        {
            // A non-empty provider date format overrides the default display format. The stored
            // value is converted to local time before formatting.
            get
            {
                var dateFormat = AppConfig.Styles.DefaultDateTimeDisplayFormat;
                if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
                    dateFormat = AppConfig.Provider.Config.GetDateTimeFormat();
                    
                return StartBy.ToLocalTime().ToString(dateFormat);
            }
        }

        [BsonIgnore]
        public string StartByText => string.Format(AppStrings.Current.StartBy, StartByTimeText);

        [BsonIgnore]
        public string CompleteByTimeText
        {
            // Same format choice as StartByTimeText, applied to CompleteBy.
            get
            {
                var dateFormat = AppConfig.Styles.DefaultDateTimeDisplayFormat;
                if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
                    dateFormat = AppConfig.Provider.Config.GetDateTimeFormat();

                return CompleteBy.ToLocalTime().ToString(dateFormat);
            }
        }

        [BsonIgnore]
        public string CompleteByText => string.Format(AppStrings.Current.DueBy, CompleteByTimeText);


        public static Task Get(Guid taskId) => DbHelper.App.Execute(conn => conn.Get<Task>(taskId));


        /// <summary>
        /// Returns tasks sorted by CompleteBy, earliest first. When activeOnly is true, Completed
        /// and Rejected tasks are left out. An empty database gives an empty list, not null.
        /// </summary>
        public static List<Task> GetTasks(bool activeOnly)
        {
            var tasks = new List<Task>();
            var allTasks = DbHelper.App.Execute(conn => conn.Collection<Task>().FindAll()
                .OrderBy(t => t.CompleteBy)
                .ToList());

            if (allTasks.Count == 0)
                return tasks;

            foreach (var t in allTasks)
            {
                if (activeOnly)
                {
                    if (t.Status == TaskStatus.Completed
                      || t.Status == TaskStatus.Rejected)
                        continue;
                }
                tasks.Add(t);
            }

            return tasks;
        }


        /// <summary>
        /// Each task has its own folder, named after its Id, under the app's tasks path.
        /// </summary>
        [BsonIgnore]
        public string DataDirectory => Path.Combine(AppConfig.TasksPath, this.Id.ToString());
        /// <summary>
        /// Throws ArgumentException for null, empty, or escaping names instead of returning a path
        /// outside the task folder.
        /// </summary>
        public string GetFilePath(string fileName)
        {
            if (!IsInDataDirectory(fileName))
                throw new ArgumentException("File name must refer to a file inside the task directory.", nameof(fileName));
            return Path.Combine(this.DataDirectory, fileName);
        }

        /// <summary>
        /// Both paths are made absolute, so segments such as ".." are resolved before the prefix
        /// check. For example, "../other/a.pdf" resolves outside the folder and returns false. The
        /// trailing separator added to the base stops a sibling folder whose name starts with this
        /// task's Id from passing the check.
        /// </summary>
        private bool IsInDataDirectory(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            var baseFull = Path.GetFullPath(this.DataDirectory);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar))
                baseFull += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(this.DataDirectory, fileName));
            return fullPath.StartsWith(baseFull, StringComparison.Ordinal);
        }


        public void Create() => DbHelper.App.Execute(conn => conn.Insert(this));


        public void Update() => DbHelper.App.Execute(conn => conn.Update(this));

        /// <summary>
        /// The activities are read before they are deleted, so their form entry links are still
        /// available for the cleanup loop below.
        /// </summary>
        public void Delete()
        {
            DbHelper.App.Execute(conn => conn.Delete(this));
            var activities = TaskActivity.GetActivities(Id);
            if (activities == null || activities.Count == 0)
                return;

            TaskActivity.DeleteForTask(Id);

            foreach (var act in activities)
            {
                // Only form activities that already have an entry (OutcomeId not empty) can leave
                // a FormEntry behind.
                if (act.ActivityType != TaskActivityType.FillOutForm || act.OutcomeId == Guid.Empty)
                    continue;

                var fe = FormEntry.Get(act.OutcomeId);
                // The task row is already gone at this point, so the check only finds other active
                // tasks that reference the same entry. Completed entries are always kept.
                if(fe != null && !IsFormEntryRequiredForActiveTasks(act.OutcomeId))
                {
                    if(!fe.IsComplete)
                        fe.Delete(true);
                }
            }

        }

        /// <summary>
        /// Stamps the completion time and marks the task Completed. The actual location is recorded
        /// only when a last position is known; otherwise the previous coordinates stay as they
        /// were. The change is saved at once.
        /// </summary>
        public void CompleteTask()
        {
            CompleteTime = CoreTime.UtcNow;
            Status = TaskStatus.Completed;
            if(AppConfig.Geo.LastPosition != null)
            {
                ActualCompleteLat = AppConfig.Geo.LastPosition.Latitude;
                ActualCompleteLon = AppConfig.Geo.LastPosition.Longitude;
            }
            Update();
        }

        /// <summary>
        /// Upserts the task by Id, then matches each downloaded activity to a stored one by SeqNo.
        /// </summary>
        public static bool FromDownload(TaskData data, int priority)
        {
            bool createNew = false;
            var task = Get(data.Id);
            if (task == null)
            {
                task = new Task();
                createNew = true;
            }

            task.Id = data.Id;
            task.ProviderId = data.ProviderId;
            task.Name = data.Name;
            task.ExternalId = data.ExternalId;
            task.Icon = data.Icon;
            task.AppUserId = data.AppUserId;
            task.AdditionalInfo = data.AdditionalInfo;
            task.UserNotes = data.UserNotes;
            task.CompleteAtLat = data.CompleteAtLat;
            task.CompleteAtLon = data.CompleteAtLon;
            task.CompleteAtText = data.CompleteAtText;
            task.StartBy = data.StartBy;
            task.CompleteBy = data.CompleteBy;
            task.PerformWithin = data.PerformWithin;
            task.Status = data.Status;
            task.UserCanReject = data.UserCanReject;
            task.UserMustClaim = data.UserMustClaim.IsTrue();
            task.UserCanReassign = data.UserCanReassign.IsTrue();
            task.DisableNotes = data.DisableNotes;
            task.AutoComplete = data.AutoComplete.IsTrue();
            task.StatusReason = data.StatusReason;
            task.ETag = data.ETag;

            // An empty or missing file list leaves the stored FilesJsv unchanged instead of
            // clearing it.
            if (data.Files != null && data.Files.Count > 0)
                task.FilesJsv = data.Files.ToJsv();

            // The task must be saved before its activities, which are stored with task.Id as their
            // TaskId.
            if (createNew)
                task.Create();
            else
                task.Update();

            var existingActivities = TaskActivity.GetActivities(task.Id);

            foreach (var actData in data.Activities)
            {
                // Reset for each activity, so it reflects only whether this activity was newly
                // created.
                createNew = false;
                var activity = existingActivities.FirstOrDefault(a => a.SeqNo == actData.SeqNo);
                if (activity == null)
                {
                    activity = new TaskActivity();
                    createNew = true;
                }

                // An activity is skipped only when its ETag is present and unchanged. New
                // activities have a null ETag, so they are never skipped here.
                if (!string.IsNullOrEmpty(actData.ETag) && actData.ETag == activity.ETag)
                {
                    //if eTag has not changed, then nothing to update
                    continue;
                }

                activity.SeqNo = actData.SeqNo;
                activity.TaskId = task.Id;
                activity.ActivityType = actData.ActivityType;
                activity.Details = actData.Details;
                activity.RelatedId = actData.RelatedId;
                activity.OutcomeId = actData.OutcomeId;
                activity.Icon = SystemIcon.Form.ToString();
                activity.ETag = actData.ETag;
                //Already marked complete, we don't want to reset it
                activity.IsComplete = activity.IsComplete ? activity.IsComplete : actData.IsComplete;
                activity.IsOptional = actData.IsOptional;

                if (createNew)
                    activity.Create();
                else
                    activity.Update();

                if (activity.ActivityType == TaskActivityType.FillOutForm)
                {
                    // The form is looked up first by exact Id, then by the latest version of its
                    // ScreenKey. It is downloaded again when it is missing or its version differs
                    // from the one the activity needs.
                    var form = Screen.Get<Screen>(actData.Form.Id) ?? Screen.GetLatest<Screen>(actData.Form.ScreenKey);
                    if (form == null || form.VersionNo != actData.Form.VersionNo)
                        form = Screen.FromDownload(actData.Form, priority);

                    activity.Icon = form.Icon; // so correct icon is displayed

                    // Skip this part if they've already completed the task

                    if (!activity.IsComplete)
                    {
                        // Check to see if we already have an entry for this form
                        var existingFormEntry = FormEntry.GetForTask(task.Id, activity.SeqNo)?.FirstOrDefault();

                        // If we don't have an entry, or the user hasn't Started, check if a FormEntry was downloaded to be filled out prior to the task being sent 
                        if (
                            actData.FormEntry?.XmlData != null
                            &&
                            (existingFormEntry == null || !task.Status.In(TaskStatus.InProgress))
                        )
                        {
                            // A pre-filled entry from the server is used when one came with the
                            // data and either there is no local entry yet or the user has not
                            // started the task. This may replace a local draft on a task that is
                            // not InProgress.
                            FormEntry.FromDownload(actData.FormEntry, activity);
                        }
                        else
                        {
                            // If they have a previous entry, get that
                            if (existingFormEntry == null)
                            {
                                var formScreen = Screen.Get<FormScreen>(form.Id);
                                // Creates an empty entry tied to this task and activity, so the
                                // activity always has an OutcomeId to open.
                                existingFormEntry = FormEntry.New(task.ProviderId, formScreen); // Makes an empty one.
                                existingFormEntry.TaskId = task.Id;
                                existingFormEntry.ActivitySeqNo = activity.SeqNo;
                                existingFormEntry.Save();
                            }
                            activity.OutcomeId = existingFormEntry.Id;
                        }
                    }
                    // Saved a second time because the form icon and OutcomeId are set after the
                    // first save.
                    activity.Update();
                }
                else if (activity.ActivityType == TaskActivityType.ReadDoc)
                {
                    var doc = DocDefinition.FromDownload(actData.Doc, Transfer.PRIORITY_BG_LOW);
                    activity.Icon = doc.Icon;
                    activity.Update();
                } 
            }

            if (task.Files != null)
            {
                // Files marked OnDemand are not fetched now, and names that would resolve outside
                // the task folder are filtered out before GetFilePath, which would otherwise
                // throw.
                foreach (var file in task.Files.Where(f => !f.OnDemand && task.IsInDataDirectory(f.Name)))
                    TransferScheduler.FileDownload(task.GetFilePath(file.Name), task.Id, TransferType.TaskFile);
            }

            return createNew;
        }

        /// <summary>
        /// Loads every active task and scans their form activities for the given entry Id.
        /// </summary>
        public static bool IsFormEntryRequiredForActiveTasks(Guid formEntryId)
        {
            var activeTaskIds = GetTasks(true).Select(task => task.Id);
            return TaskActivity.GetActivities(activeTaskIds, TaskActivityType.FillOutForm).Any(a => a.OutcomeId == formEntryId);
        }

        /// <summary>
        /// Only the fields the app changes are sent, together with each activity's progress.
        /// SpecifyKind labels the stored times as UTC without shifting their values.
        /// </summary>
        public TaskData ToDTO()
        {
            var dto = new TaskData();
            dto.Id = Id;
            dto.ProviderId = ProviderId;
            dto.AppUserId = AppUserId;
            dto.StartBy = DateTime.SpecifyKind(StartBy, DateTimeKind.Utc);
            dto.StartTime = DateTime.SpecifyKind(StartTime, DateTimeKind.Utc);
            dto.CompleteTime = DateTime.SpecifyKind(CompleteTime, DateTimeKind.Utc);
            dto.ActualCompleteLat = ActualCompleteLat;
            dto.ActualCompleteLon = ActualCompleteLon;
            dto.Status = Status;
            dto.StatusReason = StatusReason;
            dto.DisableNotes = DisableNotes;
            dto.UserNotes = UserNotes;
            dto.Activities = new List<TaskActivityData>();

            var activities = TaskActivity.GetActivities(Id);
            foreach (var act in activities)
            {
                dto.Activities.Add(act.ToDTO());
            }
            return dto;
        }
    }
}
