// Part of the stand-in for the app's backend (which can't be had here).

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Synotec.Stubs.Server;

/// <summary>
/// The sync routes of a signed-in user: usercontent, tasksearch, datasources and notifications.
/// Each answers only what changed since the device's ETags, and always the full id lists that the
/// device deletes by.
/// </summary>
public sealed class ContentApi
{
    public static readonly Guid FirstAvailableId = Guid.Parse("00000000-0000-0000-0000-000000000101");
    public static readonly Guid FirstToClaimId = Guid.Parse("00000000-0000-0000-0000-000000000102");
    public static readonly Guid AllToCompleteId = Guid.Parse("00000000-0000-0000-0000-000000000103");

    private readonly DataStore _store;
    private readonly Accounts _accounts;
    private readonly Payloads _payloads;

    public ContentApi(DataStore store, Accounts accounts, Payloads payloads)
    {
        _store = store;
        _accounts = accounts;
        _payloads = payloads;
    }

    /// <summary>
    /// POST usercontent: screens (all ids, changed ones in full), documents, provider, app
    /// settings, translations, the user's details and the device's support dump request.
    /// </summary>
    public async Task<IResult> UserContent(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<UserContentTxWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var provider = caller.Provider;
        var user = caller.User;
        var device = _accounts.Touch(caller, tx.PnsId);
        if (tx.Location != null)
        {
            var line = JsonSerializer.Serialize(new { Received = DateTime.UtcNow, user.UserId, caller.Key.DeviceId, tx.Location.Latitude, tx.Location.Longitude, tx.Location.Accuracy });
            _store.AppendLine(Path.Combine("providers", provider.Id.ToString(), "locations.jsonl"), line);
        }

        var deviceTags = (tx.ScreenTags ?? new List<EntityTagWire>())
            .GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First().ETag);
        var screens = _store.Screens(provider.Id).Where(s => Payloads.IsDelivered(s.Record)).ToList();
        var docTags = (tx.DocTags ?? new List<EntityTagWire>()).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First().ETag);
        var docs = _store.Docs(provider.Id).Select(d => Payloads.Doc(d.Doc, d.Text, d.Folder, provider.Id)).ToList();
        var response = new UserContentTxResponseWire
        {
            ScreenIds = screens.Select(s => s.Record.Id).ToList(),
            NewScreens = screens
                .Where(s => !deviceTags.TryGetValue(s.Record.Id, out var etag) || etag != s.ETag)
                .Select(s => Payloads.Screen(s, provider.Id))
                .ToList(),
            DocIds = docs.Select(d => d.Id).ToList(),
            NewDocs = docs.Where(d => !docTags.TryGetValue(d.Id, out var etag) || etag != d.ETag).ToList(),
            MetaDataJsv = Jsv.Serialize(Payloads.KeyValues(user.MetaData)),
            UserGroupsJsv = Jsv.Serialize(Payloads.KeyValues(user.Groups)),
            ConfigJsv = Payloads.UserConfigJsv(user),
            StartScreenKey = provider.StartScreenKey,
            LogLevel = provider.LogLevel,
            AppFeatureFlags = provider.AppFeatureFlags,
            DumpRequest = device.DumpRequest,
            LastUpdated = DateTime.UtcNow,
        };

        var providerETag = _store.ProviderETag(provider.Id);
        if (tx.ProviderTag != providerETag)
        {
            response.ProviderUpdate = _payloads.Provider(provider, Payloads.Site(request));
        }
        // The app settings live in provider.json: sent when it changed since the device's last
        // sync (always on the first), or with a provider update.
        if (response.ProviderUpdate != null || _store.ProviderChanged(provider.Id) >= Wire.ToUtc(tx.LastUpdated))
        {
            response.AppConfig = (Dictionary<string, object>)Jsv.ToPlain(provider.AppConfig ?? new JsonObject());
        }
        var (translations, translationsETag) = _store.Translations();
        response.TranslationETag = translationsETag;
        if (translationsETag != null && tx.TranslationsTag != translationsETag)
        {
            response.NewTranslationJsv = translations;
        }
        return Wire.Json(response);
    }

    /// <summary>
    /// POST tasksearch: the user's current tasks (all ids, new or changed ones in full, at most
    /// TaskPageSize of them: HasMoreTasks asks the device to search again) and the user's details.
    /// </summary>
    public async Task<IResult> TaskSearch(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<TaskSearchWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var provider = caller.Provider;
        var screens = _store.Screens(provider.Id);
        var docs = _store.Docs(provider.Id);
        var deviceTags = (tx.TaskTags ?? new List<EntityTagWire>()).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First());

        var tasks = _store.Tasks(provider.Id)
            .Where(t => IsCurrent(t.Task) && IsFor(t.Task, caller.User))
            .Select(t => TaskData(t.Task, t.Text, t.Folder, provider.Id, screens, docs))
            .ToList();
        var changed = tasks.Where(t => !deviceTags.TryGetValue(t.Id, out var tag) || tag.ETag != t.ETag || tag.Status != t.Status).ToList();
        var pageSize = Math.Max(1, _store.Settings().TaskPageSize ?? 50);
        return Wire.Json(new TaskSearchResponseWire
        {
            TaskIds = tasks.Select(t => t.Id).ToList(),
            NewTasks = changed.Take(pageSize).ToList(),
            LastUpdated = DateTime.UtcNow,
            UserData = Payloads.UserTx(caller.User),
            HasMoreTasks = changed.Count > pageSize,
        });
    }

    private static bool IsCurrent(TaskRecord task)
    {
        return !string.Equals(task.Status, "Draft", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(task.Status, "Completed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A task of this user, or one offered to every user of the provider.
    /// </summary>
    public static bool IsFor(TaskRecord task, UserRecord user)
    {
        return task.AppUserId == user.AppUserId
            || task.AppUserId == FirstAvailableId || task.AppUserId == FirstToClaimId || task.AppUserId == AllToCompleteId;
    }

    private static TaskDataWire TaskData(TaskRecord task, string text, string folder, int providerId, List<StoredScreen> screens,
        List<(DocRecord Doc, string Text, string Folder)> docs)
    {
        var activities = new List<TaskActivityWire>();
        foreach (var activity in task.Activities ?? new List<TaskActivityRecord>())
        {
            ScreenDataWire form = null;
            DocDefinitionDataWire doc = null;
            var relatedId = activity.RelatedId;
            if (string.Equals(activity.ActivityType, "FillOutForm", StringComparison.OrdinalIgnoreCase))
            {
                var screen = screens.FirstOrDefault(s => s.Record.Id == activity.RelatedId);
                if (screen == null)
                {
                    // The app needs the form of a FillOutForm step; one whose form is gone is left out.
                    continue;
                }
                form = Payloads.Screen(screen, providerId);
            }
            else if (string.Equals(activity.ActivityType, "ReadDoc", StringComparison.OrdinalIgnoreCase))
            {
                // The latest version of the document (RelatedId is its key, or the id of a version).
                var stored = docs.Where(d => d.Doc.DocKey == activity.RelatedId || d.Doc.Id == activity.RelatedId)
                    .OrderByDescending(d => d.Doc.VersionNo).FirstOrDefault();
                if (stored.Doc == null)
                {
                    // The app needs the document of a ReadDoc step; one whose document is gone is left out.
                    continue;
                }
                doc = Payloads.Doc(stored.Doc, stored.Text, stored.Folder, providerId);
                relatedId = doc.DocKey;
            }
            activities.Add(new TaskActivityWire
            {
                SeqNo = activity.SeqNo,
                ActivityType = activity.ActivityType,
                Details = activity.Details,
                RelatedId = relatedId,
                OutcomeId = activity.OutcomeId,
                ETag = Jsv.ETag(JsonSerializer.Serialize(activity, DataStore.JsonOptions), form?.ETag, doc?.ETag),
                IsComplete = activity.IsComplete,
                IsOptional = activity.IsOptional,
                Form = form,
                Doc = doc,
            });
        }
        var files = (task.Files ?? new List<TaskFileRecord>()).Select(f => new TaskFileWire
        {
            Name = f.Name,
            Desc = f.Desc,
            OnDemand = f.OnDemand,
            FileSize = File.Exists(Path.Combine(folder, f.Name)) ? new FileInfo(Path.Combine(folder, f.Name)).Length : 0,
        }).ToList();
        return new TaskDataWire
        {
            Id = task.Id,
            ProviderId = providerId,
            Name = task.Name,
            ExternalId = task.ExternalId,
            Icon = task.Icon,
            AppUserId = task.AppUserId,
            AdditionalInfo = task.AdditionalInfo,
            UserNotes = task.UserNotes,
            CompleteAtLat = task.CompleteAtLat,
            CompleteAtLon = task.CompleteAtLon,
            CompleteAtText = task.CompleteAtText,
            StartBy = Wire.ToUtc(task.StartBy),
            CompleteBy = Wire.ToUtc(task.CompleteBy),
            PerformWithin = task.PerformWithin,
            Status = task.Status,
            StatusReason = task.StatusReason,
            UserCanReject = task.UserCanReject,
            UserMustClaim = task.UserMustClaim,
            UserCanReassign = task.UserCanReassign,
            DisableNotes = task.DisableNotes,
            AutoComplete = task.AutoComplete,
            ETag = Jsv.ETag(text, string.Join(",", activities.Select(a => a.ETag)), string.Join(",", files.Select(f => f.Name + ":" + f.FileSize))),
            Files = files,
            Activities = activities,
        };
    }

    /// <summary>
    /// POST datasources: each asked-for list of the provider, unless the device's ETag is current: only
    /// what changed since the rows sent under the device's ETag (same headers), else in full; unknown
    /// ids in Deleteds (the app's own lists, ids 00000000-0000-0000-0000-..., are never named).
    /// </summary>
    public async Task<IResult> DataSources(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<DataSourceTxWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var lists = _store.DataSources(caller.Provider.Id).ToDictionary(l => l.Id);
        var deviceTags = (tx.DataSourceTags ?? new List<EntityTagWire>()).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First().ETag);
        var response = new DataSourceTxResponseWire { Deleteds = new List<Guid>(), Updateds = new List<DataSourceDataWire>(), LastUpdated = DateTime.UtcNow };
        foreach (var id in (tx.Ids ?? new List<Guid>()).Distinct())
        {
            if (!lists.TryGetValue(id, out var list))
            {
                if (!id.ToString("D").StartsWith("00000000-0000-0000-0000-", StringComparison.Ordinal))
                {
                    response.Deleteds.Add(id);
                }
                continue;
            }
            if (list.ConnectorType == "HostedGet")
            {
                // Its rows come from its connector (HostedListApi), whose URL starts with "~/" for this server.
                list.Rows = new List<List<string>>();
                list.ConnectorConfig = list.ConnectorConfig?.Replace("~/", Payloads.Site(request) + "/");
            }
            var data = Payloads.DataSource(list, caller.Provider.Id);
            if (!deviceTags.TryGetValue(id, out var etag) || string.IsNullOrEmpty(etag) || etag != data.ETag)
            {
                _store.SaveSentRows(caller.Provider.Id, id, data.ETag, new SentRowsRecord { HeadersJsv = data.HeadersJsv, Rows = list.Rows });
                if (!string.IsNullOrEmpty(etag))
                {
                    Payloads.ToDelta(data, list, _store.SentRows(caller.Provider.Id, id, etag));
                }
                response.Updateds.Add(data);
            }
        }
        return Wire.Json(response);
    }

    /// <summary>
    /// GET notifications?accessKey&amp;userid&amp;lastchecked: notices sent to the user since lastchecked.
    /// </summary>
    public IResult Notifications(HttpRequest request)
    {
        var caller = _accounts.RequireUser(AccessKey.From(request));
        var since = DateTime.MinValue;
        var lastChecked = request.Query["lastchecked"].FirstOrDefault();
        if (!string.IsNullOrEmpty(lastChecked)
            && DateTime.TryParse(lastChecked, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            since = parsed;
        }
        var now = DateTime.UtcNow;
        var notices = _store.Notifications(caller.Provider.Id)
            .Where(n => (n.UserIds == null || n.UserIds.Contains(caller.User.IdIn(caller.Provider.Id))) && Wire.ToUtc(n.Sent) > since && Wire.ToUtc(n.Sent) <= now)
            .OrderBy(n => n.Sent)
            .Select(n => new PushMessageWire { Title = n.Title, Body = n.Body, Received = Wire.ToUtc(n.Sent) })
            .ToList();
        return Wire.Json(new NotificationTxResponseWire { Notifications = notices, LastChecked = now });
    }
}
