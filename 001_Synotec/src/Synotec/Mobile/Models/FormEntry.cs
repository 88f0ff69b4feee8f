/*
 * Keeps one filled-in form as a LiteDB document, with its answers in an XML file and its media in
 * a folder named after the entry Id under the form entries path. The static finders load entries
 * from the app database and attach the matching FormScreen. Answers, TemplateGenerateKey,
 * GennedTemplatePath and sometimes ToString dereference FormScreen, so it must be set before they
 * are used. New creates the folder and marks the entry new, so the first Save inserts and later
 * ones update. ToDTO and GetUploadFileInfos package the entry and its non-internal files for
 * upload, while FromDownload rebuilds an entry from server data and queues one download transfer
 * per listed file.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using LiteDB;
using ServiceStack;
using ServiceStack.Text;

namespace Synotec.Mobile.Models;

public class FormEntry : IDisplayable
{
    /// <summary>
    /// The key used by Get, Update and Delete; it also names the entry's data folder and its
    /// submission XML file.
    /// </summary>
    [BsonId]
    public Guid Id { get; set; }
    public Guid ScreenKey { get; set; }
    public Guid FormId { get; set; }
    public int ProviderId { get; set; }
    public DateTime SavedDateTime { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime CompleteTime { get; set; }
    public string LastTemplateGenerateKey { get; set; }
    /// <summary>
    /// Joins the screen ETag and the completion time, so changing either one makes
    /// IsLastTemplateValid return false.
    /// </summary>
    [BsonIgnore]
    public string TemplateGenerateKey => FormScreen.ETag + "|" + DateUtils.AsETag(CompleteTime);
    /// <summary>
    /// The concatenation is never null, so a null LastTemplateGenerateKey always gives false.
    /// </summary>
    public bool IsLastTemplateValid() => LastTemplateGenerateKey == TemplateGenerateKey;
    public bool IsComplete { get; set; }
    public bool NeedsTransfer { get; set; }
    public Guid TaskId { get; set; }
    public int ActivitySeqNo { get; set; }
    public string EmailTo { get; set; }
    public string SaveText { get; set; }
    public string DisplayTitle { get; set; }
    public string StepsJsv { get; set; }
    public string ResultJsv { get; set; }

    /// <summary>
    /// Each cache is filled on its first read and is not reset when StepsJsv or ResultJsv is set
    /// later.
    /// </summary>
    private List<FormStepResult> _stepResults;
    private FormStepResult _result;
        
    /// <summary>
    /// Not stored; Save uses it to choose between insert and update, and entries loaded from the
    /// database start with it false.
    /// </summary>
    [BsonIgnore]
    public bool IsNew { get; set; }
        
    [BsonIgnore]
    public string Icon => FormScreen != null ? FormScreen.Icon : SystemIcon.Form.ToString();
        
    [BsonIgnore]
    public FormScreen FormScreen { get; set; }

    [BsonIgnore]
    public List<FormStepResult> StepResults
    {
        get
        {
            // An empty JSV string returns null and leaves the cache untouched.
            if (string.IsNullOrEmpty(StepsJsv))
                return null;

            if (_stepResults == null) 
                _stepResults = TypeSerializer.DeserializeFromString<List<FormStepResult>>(StepsJsv);
            return _stepResults;
        }
    }

    [BsonIgnore]
    public FormStepResult Result
    {
        get
        {
            if (string.IsNullOrEmpty(ResultJsv))
                return null;

            if (_result == null) 
                _result = TypeSerializer.DeserializeFromString<FormStepResult>(ResultJsv);
            return _result;
        }
    }
        
    [BsonIgnore]
    public string DataDirectory => GetDataDirectory(Id);

    [BsonIgnore]
    public string InstanceXmlPath => Path.Combine(DataDirectory, "instance.xml");

    /// <summary>
    /// This file sits beside the data folder rather than in it: FormEntriesPath/Id.xml, while
    /// instance.xml is at FormEntriesPath/Id/instance.xml.
    /// </summary>
    [BsonIgnore]
    public string SubmissionXmlPath => Path.Combine(AppConfig.FormEntriesPath, Id + ".xml");

    /// <summary>
    /// The template name with its extension replaced, so "report.xslt" becomes "report.html" inside
    /// the data folder.
    /// </summary>
    [BsonIgnore]
    public string GennedTemplatePath => Path.Combine(DataDirectory, Path.ChangeExtension(FormScreen.AppTemplateName, "html"));

    private List<FormAnswer> _answers;
    [BsonIgnore]
    public List<FormAnswer> Answers
    {
        get
        {
            if (_answers != null)
                return _answers;

            // Reads the submission XML, decrypting it when UseEncryption is on, and parses it
            // against the screen's element definitions; the result is cached after the first read.
            var txt = AppConfig.FileSystem.FileReadText(SubmissionXmlPath, AppConfig.UseEncryption);
            _answers = FormEntryUtils.ProcessXmlIntoAnswers<FormAnswer>(FormScreen.Elements, txt);

            return _answers;
        }
    }

    public string SubHeading => string.Empty;
        
    /// <summary>
    /// Uses the default pattern unless the provider config has a DateFormat, then shows the time
    /// converted to local time.
    /// </summary>
    public string StartTimeDisplay()
    {
        var format = "dd-MMM-yyyy HH:mm:ss";
        if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
            format = AppConfig.Provider.Config.GetDateTimeFormat();
        return StartTime.ToLocalTime().ToString(format);
    }

    public string CompleteTimeDisplay()
    {
        var format = "dd-MMM-yyyy HH:mm:ss";
        if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
            format = AppConfig.Provider.Config.GetDateTimeFormat();
        return CompleteTime.ToLocalTime().ToString(format);
    }

    /// <summary>
    /// Produces the heading, a newline, then the optional save text and the local saved time, e.g.
    /// "Heading\nSaved &lt;time&gt;".
    /// </summary>
    public override string ToString()
    {
        var heading = !string.IsNullOrEmpty(DisplayTitle) ? DisplayTitle : FormScreen.Name;
        var format = "dd-MMM-yyyy HH:mm:ss";
        if (!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
            format = AppConfig.Provider.Config.GetDateTimeFormat();
        var br = "\n";

        var saved = string.IsNullOrEmpty(SaveText) ? string.Empty : SaveText + " ";

        return $"{heading}{br}{saved}{SavedDateTime.ToLocalTime().ToString(format)}";
    }

    public static string GetDataDirectory(Guid entryId) => Path.Combine(AppConfig.FormEntriesPath, entryId.ToString());
        
    /// <summary>
    /// A captioned name such as "photo.jpg|Front door" becomes DataDirectory/photo.jpg; a value
    /// that is already a valid URL is returned unchanged, and a null name yields the data folder
    /// itself.
    /// </summary>
    public static string GetFilePath(Guid entryId, string fileName)
    {
        if (!SharedUtils.HasValue(fileName)) fileName = string.Empty;
            
        // This handles appended captioning
        fileName = fileName.Split('|')[0];

        if (SharedUtils.IsValidUrl(fileName)) return fileName;
            
        return Path.Combine(GetDataDirectory(entryId), fileName);
    }
        
    public static string GetFileUrl(Guid entryId, string fileName)
    {
        if (!SharedUtils.HasValue(fileName)) fileName = string.Empty;
            
        // This handles appended captioning
        fileName = fileName.Split('|')[0];
            
        return SharedUtils.GetEntryMediaUrl(AppConfig.StripAPIFromUrl(AppConfig.Settings.ApiServiceUrl), AppConfig.Provider.Id, entryId, fileName);
    }
        
    /// <summary>
    /// Builds the provider's media URL prefix with an empty base, reads the 36 characters that
    /// follow it as the hyphenated entry GUID, and treats the rest of the URL as the file name.
    /// </summary>
    public static string GetFilePathFromUrl(string url)
    {
        if (!SharedUtils.HasValue(url) || AppConfig.Provider == null) return null;

        var begin = SharedUtils.GetEntryMediaUrl(string.Empty, AppConfig.Provider.Id);
            
        var idx = SharedUtils.IndexAfter(url, begin);
        if (idx < 0) return null;

        var guid = SharedUtils.SubstringSafe(url, idx, 36);
        if (idx > 0 && Guid.TryParse(guid, out var entryId))
        {
            var fn = SharedUtils.SubstringSafe(url, idx + 36);
            var path = GetFilePath(entryId, fn);
            // Rejects names that resolve outside the entry folder, for example through "..", and
            // then requires the file to exist; each failure returns null.
            if (!IsInsideDirectory(GetDataDirectory(entryId), path)) return null;
                
            if (!AppConfig.FileSystem.FileExists(path)) return null;
                
            return path;
        }

        return null;
    }
        
    /// <summary>
    /// Only non-internal files are considered, so .xml, .jsv and .html files are never deleted
    /// here; matching is exact and case-sensitive, and relevantFileNames must not be null.
    /// </summary>
    public static void DeleteIrrelevantMediaFiles(Guid entryId, List<string> relevantFileNames)
    {
        var deletes = GetFileList(entryId).Where(f => !relevantFileNames.Any(rf => rf.Equals(f)));
        var folder = GetDataDirectory(entryId);
        foreach (var del in deletes)
        {
            var full = Path.Combine(folder, del);
            AppConfig.FileSystem.FileDelete(full);
        }
    }

    /// <summary>
    /// Both paths are made absolute and the base gets a trailing separator, so "/e/123" does not
    /// match "/e/1234/x", and "/e/123/../124/x" resolves to "/e/124/x" and fails.
    /// </summary>
    private static bool IsInsideDirectory(string folder, string path)
    {
        var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.StartsWith(baseFull, StringComparison.Ordinal);
    }

    /// <summary>
    /// The suffix check is case-sensitive, so "A.XML" does not count as internal.
    /// </summary>
    public static bool IsInternalFileName(string fileName)
    {
        if (fileName.IsNullOrEmpty()) return false;

        return fileName.EndsWith(".xml") || fileName.EndsWith(".jsv") || fileName.EndsWith(".html");
    }
        
    /// <summary>
    /// Returns bare file names; a listing error is logged and whatever was collected so far,
    /// possibly nothing, is returned.
    /// </summary>
    public static List<string> GetFileList(Guid entryId, bool ignoreInternals = true)
    {
        var res = new List<string>();

        var folder = GetDataDirectory(entryId);
        try
        {
            var files = AppConfig.FileSystem.DirectoryList(folder, false);
            if (files != null && files.Length > 0)
            {
                foreach (var file in files)
                {
                    if (!ignoreInternals || !IsInternalFileName(file))
                        res.Add(Path.GetFileName(file));
                }
            }
        }
        catch (Exception e)
        {
            AppConfig.Logger.Error(e.Message);
        }
            
        return res;
    }

    /// <summary>
    /// Turns an empty TaskId into null and deserializes StepResult again instead of using the
    /// Result cache; XmlData comes from the submission file and FileNames lists only non-internal
    /// files.
    /// </summary>
    public FormEntryData ToDTO()
    {
        var dto = new FormEntryData
        {
            Id = Id,
            ScreenKey = ScreenKey,
            FormId = FormId,
            ProviderId = ProviderId,
            DeviceId = AppConfig.User.DeviceIdPlain,
            UserId = AppConfig.User.Id,
            Latitude = double.IsNaN(Latitude) ? (double)0 : Latitude, // Was failing serialization if this was NaN
            Longitude = double.IsNaN(Longitude) ? (double)0 : Longitude,
            StartTime = StartTime,
            CompleteTime = CompleteTime,
            EmailTo = EmailTo,
            TaskId = TaskId == Guid.Empty ? null : TaskId
        };

        if (!string.IsNullOrEmpty(ResultJsv))
            dto.StepResult = TypeSerializer.DeserializeFromString<FormStepResult>(ResultJsv);
            
        dto.XmlData = AppConfig.FileSystem.FileReadText(SubmissionXmlPath, AppConfig.UseEncryption);
        dto.FileNames = GetFileList(Id);

        return dto;
    }

    /// <summary>
    /// The file size is cast to int, and a file counts as a direct upload only when the
    /// FileChunkAllUploads flag is off and it is under 102400 bytes: a 50,000-byte file is direct
    /// with the flag off and not direct with it on.
    /// </summary>
    public static List<UploadFileInfo> GetUploadFileInfos(Guid entryId, int providerId)
    {
        var fileNames = GetFileList(entryId);
        var infos = new List<UploadFileInfo>();
        var folder = GetDataDirectory(entryId);

        foreach (var f in fileNames)
        {
            var length = (int)AppConfig.FileSystem.FileLength(Path.Combine(folder, f));
            infos.Add(new UploadFileInfo
            {
                EntryId = entryId,
                ProviderId = providerId,
                FileName = f,
                Type = TransferType.FormEntryFileUp,
                Bytes = length,
                IsDirectUpload = !AppConfig.IsFeatureEnabled(MobileFeatureFlag.FileChunkAllUploads) && length < 102400
            });
        }
            
        return infos;
    }

    /// <summary>
    /// Returns null when no record exists; otherwise it attaches the screen found for the entry's
    /// FormId.
    /// </summary>
    public static FormEntry Get(Guid entryId)
    {
        var entry = DbHelper.App.Execute(conn => conn.Get<FormEntry>(entryId));
        if (entry != null) entry.FormScreen = Screen.Get<FormScreen>(entry.FormId);
        return entry;
    }
        
    /// <summary>
    /// The entry is not stored until Save is called; its folder is created at once, and StartTime
    /// starts at DateUtils.LongAgo.
    /// </summary>
    public static FormEntry New(int providerId, FormScreen defn)
    {
        var entry = new FormEntry
        {
            Id = GuidComb.New(),
            ScreenKey = defn.ScreenKey,
            FormId = defn.Id,
            FormScreen = defn,
            ProviderId = providerId,
            IsComplete = false,
            IsNew = true,
            StartTime = DateUtils.LongAgo
        };

        AppConfig.FileSystem.DirectoryCreate(entry.DataDirectory);

        return entry;
    }

    /// <summary>
    /// Returns only entries that are not tied to a task, newest save first; entries whose screen
    /// cannot be found are dropped from the result but not from the database.
    /// </summary>
    public static List<FormEntry> GetEntries(bool isComplete)
    {
        var empty = Guid.Empty;
        var items = DbHelper.App.Execute(conn => conn.Collection<FormEntry>().Find(e => e.IsComplete == isComplete && e.TaskId == empty, 0, int.MaxValue)
            .OrderByDescending(e => e.SavedDateTime)
            .ToList());

        var removes = new List<FormEntry>();
        foreach (var item in items)
        {
            item.FormScreen = Screen.Get<FormScreen>(item.FormId);
            if (item.FormScreen == null)
                removes.Add(item);
        }

        foreach (var remove in removes)
        {
            items.Remove(remove);
        }
        return items;
    }

    /// <summary>
    /// Runs one query per form definition under the screen key, so each group is sorted by save
    /// time but the combined list is not sorted across groups.
    /// </summary>
    public static List<FormEntry> GetEntries(Guid screenKey, bool isComplete)
    {
        var items = new List<FormEntry>();
        if (screenKey == Guid.Empty)
            return items;
            
        var defns = Screen.GetAll<FormScreen>(screenKey);
        if (defns != null && defns.Count > 0)
        {
            foreach (var defn in defns)
            {
                var empty = Guid.Empty;
                var type = DbHelper.App.Execute(conn => conn.Collection<FormEntry>().Find(e => e.FormId == defn.Id && e.IsComplete == isComplete && e.TaskId == empty, 0, int.MaxValue)
                    .OrderByDescending(e => e.SavedDateTime)
                    .ToList());

                foreach (var t in type)
                {
                    t.FormScreen = defn;
                }
                items.AddRange(type);
            }
        }

        return items;
    }

    /// <summary>
    /// Matches on ScreenKey and excludes task entries; it does not attach FormScreen and applies no
    /// ordering.
    /// </summary>
    public static List<FormEntry> GetForFormKey(Guid formKey, bool isComplete)
    {
        var empty = Guid.Empty;
        return DbHelper.App.Execute(conn => conn.Collection<FormEntry>()
            .Find(e => e.ScreenKey == formKey && e.IsComplete == isComplete && e.TaskId == empty).ToList());
    }

    /// <summary>
    /// Unlike the screen-key lookups, this includes task entries.
    /// </summary>
    public static List<FormEntry> GetForForm(Guid formId, bool isComplete)
    {
        return DbHelper.App.Execute(conn => conn.Collection<FormEntry>()
            .Find(e => e.FormId == formId && e.IsComplete == isComplete).ToList());
    }

    /// <summary>
    /// Every entry of the form, draft or complete, task entries included.
    /// </summary>
    public static List<FormEntry> GetForForm(Guid formId)
    {
        return DbHelper.App.Execute(conn => conn.Collection<FormEntry>()
            .Find(e => e.FormId == formId).ToList());
    }

    public static List<FormEntry> GetForTask(Guid taskId, int activitySeqNo)
    {
        return DbHelper.App.Execute(conn => conn.Collection<FormEntry>()
            .Find(e => e.TaskId == taskId && e.ActivitySeqNo == activitySeqNo).ToList());
    }
        
    /// <summary>
    /// Clearing IsNew makes every later Save an update.
    /// </summary>
    public void Save()
    {
        if (IsNew)
        {
            DbHelper.App.Execute(conn => conn.Insert(this));
        }
        else
        {
            DbHelper.App.Execute(conn => conn.Update(this));
        }
        IsNew = false;
    }

    /// <summary>
    /// Setting IsNew back to true means a later Save inserts the record again.
    /// </summary>
    public void Delete(bool clearDataFiles)
    {
        DbHelper.App.Execute(conn => conn.Delete(this));
        IsNew = true;
            
        if (AppConfig.FileSystem.FileExists(SubmissionXmlPath)) AppConfig.FileSystem.FileDelete(SubmissionXmlPath);
        if (AppConfig.FileSystem.FileExists(InstanceXmlPath)) AppConfig.FileSystem.FileDelete(InstanceXmlPath);
        // When the data files are kept, the folder is removed only if it is already empty.
        if (clearDataFiles)
        {
            AppConfig.FileSystem.DirectoryDelete(DataDirectory);
        }
        else
        {
            var files = AppConfig.FileSystem.DirectoryList(DataDirectory, false);
            if ((files == null || files.Length == 0)) AppConfig.FileSystem.DirectoryDelete(DataDirectory);
        }
    }

    /// <summary>
    /// Reuses a stored entry when one exists and overwrites only its identity, steps and task
    /// fields, leaving local fields such as IsComplete as they were.
    /// </summary>
    public static FormEntry FromDownload(FormEntryData data, TaskActivity activity)
    {
        var tmp = Get(data.Id);

        if (tmp == null)
        {
            tmp = new FormEntry { IsNew = true };
        }
            
        tmp.Id = data.Id;
        tmp.ProviderId = data.ProviderId;
        tmp.ScreenKey = data.ScreenKey;
        tmp.FormId = data.FormId;
        tmp.StepsJsv = data.StepsJsv;
        tmp.TaskId = activity.TaskId;
        tmp.ActivitySeqNo = activity.SeqNo;
        AppConfig.FileSystem.DirectoryCreate(tmp.DataDirectory);
        // The record is saved before the XML is written, so an IOException during the write leaves
        // the saved record in place; the error is logged and rethrown.
        tmp.Save();
        try
        {
            AppConfig.FileSystem.FileWriteText(tmp.InstanceXmlPath, data.XmlData, AppConfig.UseEncryption);
        }
        catch (IOException ioe)
        {
            AppConfig.Logger.Error("FormEntry.FromDownload", ioe, null, true);
            throw ioe;
        }

        if (data.FileNames != null)
        {
            foreach (var fn in data.FileNames)
            {
                var filePath = Path.Combine(tmp.DataDirectory, fn);
                // A server-supplied name that resolves outside the entry folder is logged and
                // skipped.
                if (!IsInsideDirectory(tmp.DataDirectory, filePath))
                {
                    AppConfig.Logger.Error("FormEntry.FromDownload: file name outside entry directory ignored");
                    continue;
                }

                // Each accepted file becomes a download transfer at normal background priority,
                // targeting its path inside the entry folder.
                var trans = new Transfer
                {
                    TransferType = TransferType.FormEntryFileDown,
                    TypeId = tmp.Id,
                    ProviderId = tmp.ProviderId,
                    FilePath = filePath,
                    Priority = Transfer.PRIORITY_BG_NORMAL
                };
                trans.Create();
            }
        }

        return tmp;
    }
}
