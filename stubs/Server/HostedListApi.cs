// Stand-in for an organisation's own integration service (outside code that can't be had here): the hosted
// connector that lists with ConnectorType HostedGet are filled from. It serves the rows of such a list of the data
// folder, and keeps when each row changed and when a row went in providers/{id}/hosted-rows/{ExternalId}.json.

using System.Globalization;

namespace Synotec.Stubs.Server;

/// <summary>
/// GET hosted/lists?ids&amp;lastupdated&amp;providerid&amp;integrationkey&amp;... (the app's TransferWorker.DownloadHostedDS):
/// the asked-for lists by external id, all their rows when lastupdated is empty, else only the rows added, changed
/// or removed since then; LastUpdated is the time of the answer. A wrong integration key is refused.
/// </summary>
public sealed class HostedListApi(DataStore store)
{
    public IResult Lists(HttpRequest request)
    {
        int.TryParse(request.Query["providerid"].FirstOrDefault(), out var providerId);
        var provider = store.Provider(providerId);
        if (provider == null || string.IsNullOrEmpty(provider.PublicKey) || request.Query["integrationkey"].FirstOrDefault() != provider.PublicKey)
        {
            throw ApiException.Unauthorized("The integration key is not the organisation's.");
        }
        DateTime? since = null;
        var lastUpdated = request.Query["lastupdated"].FirstOrDefault();
        if (!string.IsNullOrEmpty(lastUpdated))
        {
            if (!DateTime.TryParse(lastUpdated, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                throw ApiException.BadRequest("lastupdated is not a time.");
            }
            since = parsed;
        }
        var ids = (request.Query["ids"].FirstOrDefault() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var response = new HostedConnectorResponseWire { DataSources = new List<HostedConnectorDataWire>() };
        lock (store.Gate)
        {
            var now = DateTime.UtcNow;
            foreach (var list in store.DataSources(providerId).Where(l => l.ConnectorType == "HostedGet" && ids.Contains(l.ExternalId)))
            {
                var history = Stamp(providerId, list, now);
                response.DataSources.Add(since == null
                    ? new HostedConnectorDataWire { Id = list.ExternalId, Rows = list.Rows.Where(r => r != null && r.Count > 0).ToList() }
                    : new HostedConnectorDataWire
                    {
                        Id = list.ExternalId,
                        NewRows = history.Rows.Values.Where(r => r.Changed > since).Select(r => r.Cells).ToList(),
                        DeletedRows = history.Removed.Where(r => r.Value > since).Select(r => new List<string> { r.Key }).ToList(),
                    });
            }
            response.LastUpdated = now.ToString("o", CultureInfo.InvariantCulture);
        }
        return Wire.Json(response);
    }

    /// <summary>
    /// The list's rows with when each changed (by key, the first cell): rows new or different since the last call get
    /// now, rows gone are kept as removed now.
    /// </summary>
    private HostedRowsRecord Stamp(int providerId, DataSourceRecord list, DateTime now)
    {
        var path = Path.Combine(store.ProviderFolder(providerId), "hosted-rows", DataStore.SafeFileName(list.ExternalId + ".json"));
        var history = DataStore.ReadJson<HostedRowsRecord>(path) ?? new HostedRowsRecord();
        var changed = false;
        var keys = new HashSet<string>();
        foreach (var row in list.Rows.Where(r => r != null && r.Count > 0))
        {
            var key = row[0] ?? "";
            keys.Add(key);
            if (!history.Rows.TryGetValue(key, out var seen) || !seen.Cells.SequenceEqual(row))
            {
                history.Rows[key] = new HostedRowRecord { Cells = row, Changed = now };
                history.Removed.Remove(key);
                changed = true;
            }
        }
        foreach (var key in history.Rows.Keys.Where(k => !keys.Contains(k)).ToList())
        {
            history.Rows.Remove(key);
            history.Removed[key] = now;
            changed = true;
        }
        if (changed)
        {
            DataStore.WriteJson(path, history);
        }
        return history;
    }
}

/// <summary>
/// providers/{id}/hosted-rows/{ExternalId}.json, written by the server: a hosted list's rows by key with when each
/// last changed, and the keys of removed rows with when they went.
/// </summary>
public sealed class HostedRowsRecord
{
    public Dictionary<string, HostedRowRecord> Rows { get; set; } = new();

    public Dictionary<string, DateTime> Removed { get; set; } = new();
}

public sealed class HostedRowRecord
{
    public List<string> Cells { get; set; }

    public DateTime Changed { get; set; }
}

public sealed class HostedConnectorResponseWire
{
    public List<HostedConnectorDataWire> DataSources { get; set; }

    public string LastUpdated { get; set; }
}

public sealed class HostedConnectorDataWire
{
    public string Id { get; set; }

    public List<List<string>> Rows { get; set; }

    public List<List<string>> NewRows { get; set; }

    public List<List<string>> DeletedRows { get; set; }
}
