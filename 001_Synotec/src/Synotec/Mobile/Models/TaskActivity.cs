/*
 * Stores the steps of a task in LiteDB and tracks when each step is complete. Completion is stored
 * only as CompleteTime, and IsComplete reads and writes it by comparing it with the current time.
 * Activities are read by task, or by a set of tasks with an optional type, and are ordered by Id,
 * which Create assigns as the highest existing Id plus one. For form steps, GetFileDownloadStats
 * counts the entry's files that are not yet on the device, and Subtitle shows that count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Synotec.Mobile.Utils;
using ServiceStack;
using Synotec.Common;
using Synotec.Common.Utils;
using System.IO;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.ServiceModel;
using Synotec.Common.ServiceModel.Mobile;

namespace Synotec.Mobile.Models
{
    public class TaskActivity : IDisplayable
    {
        [BsonId]
        public int Id { get; set; }
        public int SeqNo { get; set; }
        public Guid TaskId { get; set; }
        public TaskActivityType ActivityType { get; set; }
        public string Details { get; set; }
        public Guid RelatedId { get; set; }
        public Guid OutcomeId { get; set; }
        public DateTime CompleteTime { get; set; }
        public bool IsOptional { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// An activity has no subheading text to display.
        /// </summary>
        public string SubHeading => string.Empty;

        [BsonIgnore]
        public bool IsComplete
        {
            // An activity counts as complete only if CompleteTime falls within the last year, so
            // the default DateTime.MinValue reads as incomplete, and so does a completion more
            // than a year old.
            get => CompleteTime > CoreTime.UtcNow.AddYears(-1);
            set
            {
                // Only a real change is written. Setting true on a complete activity keeps its
                // original time. Clearing moves the time two years back, well outside the one-year
                // window.
                if (!IsComplete && value)
                    CompleteTime = CoreTime.UtcNow;
                else if (IsComplete && !value)
                    CompleteTime = CoreTime.UtcNow.AddYears(-2);
            }
        }

        // Used to store an ETag from the server, won't exist for locally defined activities
        public string ETag { get; set; }

        [BsonIgnore]
        public string Subtitle
        {
            get
            {
                // Only non-null when some files are still missing, for example "1 of 3" files to
                // download. Otherwise the subtitle is hidden.
                var (incompleteFileCount, fileCount) = GetFileDownloadStats();
                if (incompleteFileCount > 0)
                    return string.Format(AppStrings.Current.FilesToDownload, incompleteFileCount, fileCount);

                return null;
            }
        }

        public override string ToString() => Details;

        /// <summary>
        /// Finds the activity for a task by its sequence number; returns null if there is none.
        /// </summary>
        public static TaskActivity Get(Guid taskId, int seqNo) => DbHelper.App.Execute(conn =>
            conn.Collection<TaskActivity>()
                .Find(t => t.SeqNo == seqNo && t.TaskId == taskId)
                .FirstOrDefault()
        );

        /// <summary>
        /// Ordered by Id, which follows creation order because Create hands out increasing Ids.
        /// </summary>
        public static List<TaskActivity> GetActivities(Guid taskId) => DbHelper.App.Execute(conn =>
            conn.Collection<TaskActivity>()
                .Find(a => a.TaskId == taskId)
                .OrderBy(a => a.Id)
                .ToList()
        );

        /// <summary>
        /// Gets all activities that meet the criteria.
        /// </summary>
        /// <param name="taskIds">Limits the result to activities with one of the specified task IDs</param>
        /// <param name="type">(optional) Limits the results to activites of the given type</param>
        public static IEnumerable<TaskActivity> GetActivities(
            IEnumerable<Guid> taskIds,
            TaskActivityType? type = null
        )
        {
            // Loads the whole collection and filters it in memory. The result is a lazy sequence,
            // so the filter runs, and taskIds is scanned, each time it is enumerated.
            var activities = DbHelper.App
                .Execute(conn => conn
                    .Collection<TaskActivity>()
                    .FindAll()
                    .OrderBy(a => a.Id)
                    .ToList()
                )
                .Where(a => taskIds.Any(taskId => taskId == a.TaskId));
            
            if (type != null)
                activities = activities.Where(a => a.ActivityType == type.Value);

            return activities;
        }

        public void Create()
        {
            DbHelper.App.Execute(conn => 
            {
                // An Id that is already set is kept. A zero Id gets the highest existing Id plus
                // one, for example 6 when the Ids are 1, 2 and 5, and 1 when the collection is
                // empty. The count and max run inside the same Execute call as the insert.
                if (this.Id == 0)
                {
                    var coll = conn.Collection<TaskActivity>();
                    var maxId = 0;
                    if (coll.Count() > 0)
                    {
                        var maxVal = coll.Max();
                        maxId = maxVal.IsNull ? 0 : maxVal.AsInt32;
                    }

                    this.Id = maxId + 1;
                }
                conn.Insert(this);
            });
        }


        public void Update() => DbHelper.App.Execute(conn => conn.Update(this));
        /// <summary>
        /// Deletes every activity for the task in one call.
        /// </summary>
        public static void DeleteForTask(Guid taskId) => DbHelper.App.Execute(conn => conn.Delete<TaskActivity>(a => a.TaskId == taskId));

        /// <summary>
        /// Sends only the progress fields, matched on the server by SeqNo.
        /// </summary>
        public TaskActivityData ToDTO()
        {
            return new TaskActivityData
            {
                CompleteTime = CompleteTime,
                OutcomeId = OutcomeId,
                SeqNo = SeqNo
            };
        }

        /// <summary>
        ///  For activities that require a file to be downloaded, gets the total number of files and the number still to download.
        /// </summary>
        public (int incompleteFileCount, int fileCount) GetFileDownloadStats()
        {
            try
            {
                var incompleteFileCount = 0;

                // Only form activities can have files, and only if the form has an audio, video,
                // image or file element.
                if (ActivityType != TaskActivityType.FillOutForm)
                    return (0, 0);

                var form = Screen.Get<FormScreen>(RelatedId);

                if (form == null)
                    return (0, 0);

                if (!form.Elements.Any(f => f.ElementType.In(FormElementType.Audio, FormElementType.Video, FormElementType.Image, FormElementType.File)))
                    return (0, 0);

                // For each file the entry lists, the file counts as incomplete when it is not at
                // its local path.
                var files = FormEntry.GetFileList(OutcomeId, true);

                foreach (var fn in files)
                {
                    var filePath = FormEntry.GetFilePath(OutcomeId, fn);
                    if (!AppConfig.FileSystem.FileExists(filePath))
                        incompleteFileCount++;

                }

                return (incompleteFileCount, files.Count);
            }
            catch
            {
                // Any failure, such as a missing entry or an unreadable file list, is reported as
                // no files rather than thrown to the caller.
                return (0, 0);
            }
        }
    }
}
