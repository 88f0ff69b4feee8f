// Part of the stand-in for the app's backend (which can't be had here).

using System.Text;

namespace Synotec.Stubs.Server;

/// <summary>
/// Chunked downloads of task files and documents: POST download names the file and answers the
/// name its parts go by, its size and part count; GET download?Filename&amp;Partno (no key, as the
/// app sends none) answers one part. Parts are cut as uploads are: 100 KiB up to 5 MiB, 1 MiB above.
/// </summary>
public sealed class DownloadApi
{
    private const string Binary = "application/octet-stream";
    private const long SmallChunk = 100 * 1024;
    private const long LargeChunk = 1024 * 1024;
    private const long SmallFileLimit = 5 * 1024 * 1024;

    private readonly DataStore _store;
    private readonly Accounts _accounts;

    public DownloadApi(DataStore store, Accounts accounts)
    {
        _store = store;
        _accounts = accounts;
    }

    /// <summary>
    /// POST download {Id, Filename, Type}: TaskFile = a file of task Id that the caller may see,
    /// DocFile = the file of document Id.
    /// </summary>
    public async Task<IResult> Start(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<DownloadTxWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var path = FilePath(caller.Provider.Id, tx.Type, tx.Id, tx.Filename, caller.User);
        if (path == null || !File.Exists(path))
        {
            throw ApiException.NotFound($"{tx.Filename} was not found.");
        }
        var bytes = new FileInfo(path).Length;
        return Wire.Json(new DownloadTxResponseWire
        {
            Filename = PartName(tx.Type, caller.Provider.Id, tx.Id, Path.GetFileName(path)),
            Bytes = bytes,
            Parts = (int)((bytes + ChunkSize(bytes) - 1) / ChunkSize(bytes)),
            Type = tx.Type,
            Id = tx.Id,
        });
    }

    /// <summary>
    /// GET download?Filename&amp;Partno: the bytes of one part; 404 for an unknown name or part.
    /// </summary>
    public IResult Part(HttpRequest request)
    {
        var name = request.Query["Filename"].FirstOrDefault();
        if (!int.TryParse(request.Query["Partno"].FirstOrDefault(), out var partNo) || partNo < 0
            || !TryParsePartName(name, out var type, out var providerId, out var id, out var fileName))
        {
            throw ApiException.NotFound($"{name} part {partNo} was not found.");
        }
        var path = FilePath(providerId, type, id, fileName, null);
        if (path == null || !File.Exists(path))
        {
            throw ApiException.NotFound($"{fileName} was not found.");
        }
        using var file = File.OpenRead(path);
        var chunk = ChunkSize(file.Length);
        var start = partNo * chunk;
        if (start >= file.Length && !(partNo == 0 && file.Length == 0))
        {
            throw ApiException.NotFound($"{fileName} has no part {partNo}.");
        }
        var bytes = new byte[Math.Min(chunk, file.Length - start)];
        file.Position = start;
        file.ReadExactly(bytes);
        return Results.File(bytes, Binary);
    }

    /// <summary>
    /// The file asked for; with a user, only a task file of a task that user may see.
    /// </summary>
    private string FilePath(int providerId, string type, Guid id, string fileName, UserRecord user)
    {
        switch (type)
        {
            case "TaskFile":
                var name = DataStore.SafeFileName(fileName);
                var (task, _, folder) = _store.Tasks(providerId).FirstOrDefault(t => t.Task.Id == id);
                if (task == null || (user != null && !ContentApi.IsFor(task, user)) || !(task.Files?.Any(f => f.Name == name) ?? false))
                {
                    return null;
                }
                return Path.Combine(folder, name);
            case "DocFile":
                var (doc, _, docFolder) = _store.Docs(providerId).FirstOrDefault(d => d.Doc.Id == id);
                return doc == null ? null : Path.Combine(docFolder, DataStore.SafeFileName(doc.FileName));
            default:
                throw ApiException.BadRequest($"{type} files are not downloaded in parts.");
        }
    }

    private static long ChunkSize(long bytes) => bytes <= SmallFileLimit ? SmallChunk : LargeChunk;

    /// <summary>
    /// "TaskFile.1.{id:N}.{file name in base64url}": the app puts it escaped in the part URL and
    /// uses it as the name of its part files.
    /// </summary>
    private static string PartName(string type, int providerId, Guid id, string fileName)
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(fileName)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{type}.{providerId}.{id:N}.{encoded}";
    }

    private static bool TryParsePartName(string name, out string type, out int providerId, out Guid id, out string fileName)
    {
        type = fileName = null;
        providerId = 0;
        id = Guid.Empty;
        var parts = (name ?? string.Empty).Split('.');
        if (parts.Length != 4 || !int.TryParse(parts[1], out providerId) || !Guid.TryParseExact(parts[2], "N", out id))
        {
            return false;
        }
        type = parts[0];
        try
        {
            var base64 = parts[3].Replace('-', '+').Replace('_', '/');
            fileName = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
        }
        catch (FormatException)
        {
            return false;
        }
        return type is "TaskFile" or "DocFile";
    }
}
