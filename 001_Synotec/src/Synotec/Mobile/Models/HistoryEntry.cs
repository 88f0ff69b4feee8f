/*
 * Records a completed form submission for the history list. Its metadata is a LiteDB document
 * reached through DbHelper.App, and its answers live in a separate answers.jsv file in a per-entry
 * directory named by Id. New copies fields from the form definition; Save then copies timing and
 * location from the matching FormEntry, sets the expiry, inserts or updates the row and writes the
 * answers file. Answers load on first access, and GetForForm, GetEntries and DeleteExpired filter
 * on expiry or search text in memory after the query. Delete removes the row and the answers file,
 * and can also remove the linked FormEntry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using LiteDB;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Models
{
    public class HistoryEntry : IDisplayable
    {
        /// <summary>
        /// Lookup from integer codes to form element types, filled once by the static constructor;
        /// codes 2 and 13 both map to Integer, and Dictionary.Add throws on a repeated key, so each
        /// code may appear only once.
        /// </summary>
        [BsonIgnore]
        public static Dictionary<int, FormElementType> NRosaElementMap { get; private set; }

        static HistoryEntry()
        {
            NRosaElementMap = new Dictionary<int, FormElementType>();
            NRosaElementMap.Add(1, FormElementType.Text);
            NRosaElementMap.Add(2, FormElementType.Integer);
            NRosaElementMap.Add(13, FormElementType.Integer);
            NRosaElementMap.Add(3, FormElementType.Decimal);
            NRosaElementMap.Add(4, FormElementType.Date);
            NRosaElementMap.Add(5, FormElementType.Time);
            NRosaElementMap.Add(6, FormElementType.DateTime);
            NRosaElementMap.Add(7, FormElementType.SelectOne);
            NRosaElementMap.Add(8, FormElementType.SelectMulti);
            NRosaElementMap.Add(9, FormElementType.Boolean);
            NRosaElementMap.Add(10, FormElementType.GeoPoint);
            NRosaElementMap.Add(11, FormElementType.Barcode);
        }

        /// <summary>
        /// Answer cache; null means "not loaded yet", not "no answers".
        /// </summary>
        private List<FormAnswer> _answers;

        [BsonId]
        public Guid Id { get; set; }

        public Guid FormId { get; set; }

        public Guid FormKey { get; set; }

        public string FormName { get; set; }

        public int FormVersion { get; set; }

        public string FormExternalId { get; set; }

        public int ProviderId { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime CompleteTime { get; set; }

        public string SubHeading => String.Empty;

        public string Icon { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public DateTime ExpireDate { get; set; }

        public string DisplayTitle { get; set; }

        public bool CanPrint { get; set; }

        [BsonIgnore]
        public string DataDirectory => Path.Combine(AppConfig.FormEntriesPath, Id.ToString());

        [BsonIgnore]
        public string AnswersJSVPath => Path.Combine(DataDirectory, "answers.jsv");

        [BsonIgnore]
        public string SubmissionXmlPath => Path.Combine(AppConfig.FormEntriesPath, "submission.xml");

        [BsonIgnore]
        public List<FormAnswer> Answers
        {
            get
            {
                // On first read the answers come from the JSV file if it exists; otherwise an
                // empty list is cached, so an entry with no file still gets a list.
                if (_answers == null)
                    if (AppConfig.FileSystem.FileExists(AnswersJSVPath))
                        using (var stream = AppConfig.FileSystem.FileOpen(AnswersJSVPath, FileMode.Open))
                        using (var reader = new StreamReader(stream))
                        {
                            _answers = TypeSerializer.DeserializeFromReader<List<FormAnswer>>(reader);

                            reader.Close();
                            stream.Close();
                        }
                    else _answers = new List<FormAnswer>();
                return _answers;
            }
            set => _answers = value;
        }

        /// <summary>
        /// Compares the clock with ExpireDate, which Save sets to CompleteTime plus the retention
        /// days; for example, an entry completed at 10:00 with 30 days expires 30 days later at
        /// 10:00.
        /// </summary>
        [BsonIgnore]
        public bool IsExpired => CoreTime.UtcNow > ExpireDate;

        public string StartTimeDisplay()
        {
            // Uses a fixed day-month-year pattern unless the provider config has a DateFormat, in
            // which case GetDateTimeFormat supplies the pattern. ToLocalTime treats an
            // Unspecified-kind value as UTC and leaves a Local one unchanged.
            var format = "dd-MMM-yyyy HH:mm:ss";
            if (!AppConfig.Provider.Config.DateFormat.IsNullOrEmpty())
                format = AppConfig.Provider.Config.GetDateTimeFormat();
            var time = StartTime;
            time = time.ToLocalTime();
            return time.ToString(format);
        }

        public string CompleteTimeDisplay()
        {
            // Applies the same format rule as StartTimeDisplay, but to CompleteTime.
            var format = "dd-MMM-yyyy HH:mm:ss";
            if (!AppConfig.Provider.Config.DateFormat.IsNullOrEmpty())
                format = AppConfig.Provider.Config.GetDateTimeFormat();
            var time = CompleteTime;
            time = time.ToLocalTime();
            return time.ToString(format);
        }

        public override string ToString()
        {
            // DisplayTitle replaces FormName when it is set; this title-and-time text is also what
            // GetEntries searches.
            var title = FormName;
            if (!string.IsNullOrEmpty(DisplayTitle)) title = DisplayTitle;
            return $"{title}\n{CompleteTimeDisplay()}";
        }

        public string GetFilePath(string answerFileName)
        {
            return Path.Combine(DataDirectory, answerFileName);
        }

        #region D/B Methods

        public static HistoryEntry Get(Guid entryId)
        {
            // Save treats a null result here as a new entry.
            return DbHelper.App.Execute(conn => conn.Get<HistoryEntry>(entryId));
        }

        public static List<HistoryEntry> GetForForm(Guid formId)
        {
            // Expiry is applied after the query because IsExpired is worked out from the clock and
            // is not stored.
            return DbHelper.App.Execute(conn => conn.Collection<HistoryEntry>().Find(e => e.FormId == formId).ToList()).Where(h => !h.IsExpired).ToList();
        }

        public static List<HistoryEntry> GetEntries(string search = null)
        {
            // Sorted newest first. With a search term, an entry matches if its title-and-time text
            // or any answer value contains the term, ignoring case. Checking answers reads that
            // entry's answers file, so one search can open one file per entry.
            return DbHelper.App.Execute(conn =>
                conn.Collection<HistoryEntry>().FindAll().OrderByDescending(e => e.CompleteTime).Where(e =>
                    search.IsEmpty() || e.ToString().ContainsIgnoreCase(search) ||
                    e.Answers.Any(a => a.Value.ContainsIgnoreCase(search))).ToList()
            );
        }

        public static int EntryCount()
        {
            return DbHelper.App.Execute(conn => conn.Collection<HistoryEntry>().Count());
        }

        public void Save(FormEntry forEntry, int expireDays)
        {
            // The existence check uses the FormEntry's Id, which then becomes this entry's Id, so
            // a history entry and its form entry share one key.
            var isNew = true;
            if (Get(forEntry.Id) != null) isNew = false;

            Id = forEntry.Id;
            CompleteTime = forEntry.CompleteTime;
            StartTime = forEntry.StartTime;
            ExpireDate = forEntry.CompleteTime.AddDays(expireDays);
            Latitude = forEntry.Latitude;
            Longitude = forEntry.Longitude;

            if (isNew)
                DbHelper.App.Execute(conn => conn.Insert(this));
            else
                DbHelper.App.Execute(conn => conn.Update(this));

            // The answers file is written only when there are answers, and reading Answers here
            // may itself load them from an existing file. With an empty list, any earlier file is
            // left as it was.
            if (Answers != null && Answers.Count > 0)
            {
                var answersJson = TypeSerializer.SerializeToString(Answers);
                AppConfig.FileSystem.FileWriteText(AnswersJSVPath, answersJson, AppConfig.UseEncryption);
            }
        }

        public void Delete(bool clearDataFiles)
        {
            // Any failure is logged and swallowed, so callers such as DeleteAll carry on with the
            // next entry.
            try
            {
                DbHelper.App.Execute(conn => conn.Delete(this));

                if (AppConfig.FileSystem.FileExists(AnswersJSVPath))
                    AppConfig.FileSystem.FileDelete(AnswersJSVPath);

                if (clearDataFiles)
                {
                    var entry = FormEntry.Get(Id);
                    // With no matching FormEntry there is nothing more to remove.
                    if (entry == null)
                        return;
                    // The flag is reused here: the FormEntry is deleted with true only when a
                    // FormEntryFileUp transfer exists for this Id, and with false otherwise.
                    clearDataFiles = Transfer.Get(Id, TransferType.FormEntryFileUp) != null;
                    entry.Delete(clearDataFiles);
                }
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error(ex, null);
            }
        }

        public static void DeleteAll()
        {
            // GetEntries with no search returns every entry, expired or not, and each is deleted
            // together with its linked form entry.
            var entries = HistoryEntry.GetEntries();
            if (null != entries)
                foreach (var entry in entries)
                    entry.Delete(true);
        }

        public static void DeleteExpired()
        {
            var entries = HistoryEntry.GetEntries();
            if (null == entries)
                return;
            foreach (var entry in entries.Where(e => e.IsExpired))
                entry.Delete(true);
        }

        #endregion

        #region Constructor

        public static HistoryEntry New(FormScreen defn)
        {
            // Copies identity and display fields from the form definition and starts with an empty
            // answer list, so Answers will not look for a file; Id, times and expiry stay unset
            // until Save.
            return new HistoryEntry
            {
                ProviderId = defn.ProviderId,
                FormId = defn.Id,
                FormKey = defn.ScreenKey,
                FormName = defn.Name,
                FormVersion = defn.VersionNo,
                FormExternalId = defn.ExternalId,
                Icon = defn.Icon,
                Answers = new List<FormAnswer>(),
                CanPrint = defn.HasPrintingTemplate
            };
        }

        #endregion
    }
}
