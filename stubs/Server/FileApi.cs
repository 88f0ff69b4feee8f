// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// files/{TransferType}: direct downloads (logo, letterhead, screen media and print templates,
/// an entry's files) and direct uploads (an entry's files, support state dumps); and the public
/// entry media URLs {site}/entrymedia/{providerId}/{entryId}{fileName}.
/// </summary>
public sealed class FileApi
{
    private const string Binary = "application/octet-stream";

    private readonly DataStore _store;
    private readonly Accounts _accounts;

    public FileApi(DataStore store, Accounts accounts)
    {
        _store = store;
        _accounts = accounts;
    }

    /// <summary>
    /// GET files/{TransferType}?accessKey&amp;filename&amp;providerid&amp;id: the raw file.
    /// </summary>
    public IResult Download(HttpRequest request, string transferType, string pathFileName)
    {
        var caller = _accounts.RequireUser(AccessKey.From(request));
        var providerId = caller.Provider.Id;
        CheckProvider(request, providerId);
        var fileName = DataStore.SafeFileName(pathFileName ?? request.Query["filename"].FirstOrDefault());
        var id = ParseId(request);
        string path;
        switch (transferType)
        {
            case "ProviderFile":
                path = fileName == $"logo{providerId}.png" ? _store.LogoPath(providerId)
                    : fileName == $"lhead{providerId}.png" ? _store.LetterheadPath(providerId)
                    : null;
                break;
            case "ScreenFile":
                var screen = _store.Screens(providerId).FirstOrDefault(s => s.Record.Id == id && Payloads.IsDelivered(s.Record));
                path = screen != null && screen.ServesFile(fileName) ? screen.FilePath(fileName) : null;
                break;
            case "FormEntryFileDown":
                path = Path.Combine(_store.EntryFolder(providerId, id), "files", fileName);
                break;
            default:
                throw ApiException.BadRequest($"{transferType} files are not fetched here.");
        }
        if (path == null || !File.Exists(path))
        {
            throw ApiException.NotFound($"{fileName} was not found.");
        }
        return Results.File(File.ReadAllBytes(path), Binary);
    }

    /// <summary>
    /// POST files/{TransferType}?accessKey&amp;filename&amp;providerid&amp;id (multipart, part "file"):
    /// FormEntryFileUp stores an entry's file in entries/{id}/files/; AppStateUp/{name} stores a
    /// state dump in appstate/.
    /// </summary>
    public async Task<IResult> Upload(HttpRequest request, string transferType, string pathFileName)
    {
        var caller = _accounts.RequireUser(AccessKey.From(request));
        var providerId = caller.Provider.Id;
        CheckProvider(request, providerId);
        if (!request.HasFormContentType)
        {
            throw ApiException.BadRequest("Send the file as multipart/form-data.");
        }
        var form = await request.ReadFormAsync();
        var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault() ?? throw ApiException.BadRequest("The request has no file.");
        var fileName = pathFileName ?? request.Query["filename"].FirstOrDefault() ?? file.FileName;
        string path;
        switch (transferType)
        {
            case "FormEntryFileUp":
                var entryId = ParseId(request);
                if (entryId == Guid.Empty)
                {
                    throw ApiException.BadRequest("The entry id is required.");
                }
                // Internal files (.xml .jsv .html) come named "<name>.<entryId>.<providerId>".
                var suffix = $".{entryId:D}.{providerId}";
                if (fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    fileName = fileName[..^suffix.Length];
                }
                path = Path.Combine(_store.EntryFolder(providerId, entryId), "files", DataStore.SafeFileName(fileName));
                break;
            case "AppStateUp":
                path = Path.Combine(_store.AppStateFolder(providerId), $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{caller.User.UserId}-{DataStore.SafeFileName(fileName)}");
                break;
            default:
                throw ApiException.BadRequest($"{transferType} files are not uploaded here.");
        }
        await using (var stream = file.OpenReadStream())
        {
            _store.WriteFile(path, stream);
        }
        return Wire.Json(new StatusResponseWire());
    }

    /// <summary>
    /// GET/HEAD {site}/entrymedia/{providerId}/{entryId}{fileName}, no key: a received entry's file.
    /// </summary>
    public IResult EntryMedia(int providerId, string rest)
    {
        rest ??= string.Empty;
        if (rest.Length <= 36 || !Guid.TryParseExact(rest[..36], "D", out var entryId))
        {
            throw ApiException.NotFound("No such entry file.");
        }
        var fileName = DataStore.SafeFileName(Uri.UnescapeDataString(rest[36..].TrimStart('/')));
        var path = Path.Combine(_store.EntryFolder(providerId, entryId), "files", fileName);
        if (!File.Exists(path))
        {
            throw ApiException.NotFound($"{fileName} was not found.");
        }
        return Results.File(path, Binary, fileName);
    }

    private static Guid ParseId(HttpRequest request)
    {
        var text = request.Query["id"].FirstOrDefault();
        return Guid.TryParse(text, out var id) ? id : Guid.Empty;
    }

    /// <summary>
    /// A providerid in the query must be the key's provider.
    /// </summary>
    private static void CheckProvider(HttpRequest request, int providerId)
    {
        var text = request.Query["providerid"].FirstOrDefault();
        if (!string.IsNullOrEmpty(text) && text != providerId.ToString())
        {
            throw ApiException.Unauthorized("The file belongs to another organisation.");
        }
    }
}
