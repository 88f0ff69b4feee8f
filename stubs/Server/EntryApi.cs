// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// Completed form entries and their files: POST formentry stores the entry (entry.json and
/// submission.xml in entries/{id}/); the files come after it, small ones whole through
/// files/FormEntryFileUp (FileApi), others in parts: announced by POST upload/chunkedfileinfo
/// (the app cut them itself) or POST upload (the server names the upload and its chunk size), then
/// each part by POST upload/{uploadName}.part{n}. Parts carry no key, so only announced uploads
/// take parts; the last part joins them into the entry's files/.
/// </summary>
public sealed class EntryApi
{
    private const int SmallChunk = 102400;
    private const int BigChunk = 1048576;
    private const string PartMark = ".part";

    private readonly DataStore _store;
    private readonly Accounts _accounts;

    public EntryApi(DataStore store, Accounts accounts)
    {
        _store = store;
        _accounts = accounts;
    }

    /// <summary>
    /// POST formentry: a completed entry of one of the organisation's forms.
    /// </summary>
    public async Task<IResult> FormEntry(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<FormEntryTxWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var providerId = caller.Provider.Id;
        var data = tx.Data ?? throw ApiException.BadRequest("The entry is missing.");
        if (data.Id == Guid.Empty || string.IsNullOrWhiteSpace(data.XmlData))
        {
            throw ApiException.BadRequest("The entry needs an id and its answers.");
        }
        if (data.ProviderId != providerId)
        {
            throw ApiException.Unauthorized("The entry belongs to another organisation.");
        }
        if (!_store.Screens(providerId).Any(s => s.Record.Id == data.FormId))
        {
            throw ApiException.NotFound("The entry's form is not one of the organisation's.");
        }
        var folder = _store.EntryFolder(providerId, data.Id);
        lock (_store.Gate)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "submission.xml"), data.XmlData);
            var xml = data.XmlData;
            data.XmlData = null;
            DataStore.WriteJson(Path.Combine(folder, "entry.json"), new ReceivedEntry { Received = DateTime.UtcNow, ReceivedFrom = caller.User.UserId, Entry = data });
            data.XmlData = xml;
        }
        return Wire.Json(new StatusResponseWire());
    }

    /// <summary>
    /// POST upload/chunkedfileinfo: the files the app cut into parts itself (chunk size by the
    /// file's length).
    /// </summary>
    public async Task<IResult> ChunkedFileInfo(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<ChunkedFileInfoTxWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        foreach (var info in tx.ChunkedFileInfos ?? new List<UploadFileInfoWire>())
        {
            if (info.ProviderId != caller.Provider.Id)
            {
                throw ApiException.Unauthorized("The file belongs to another organisation.");
            }
            Announce(info.EntryId, info.ProviderId, info.FileName, info.Bytes);
        }
        return Wire.Json(new StatusResponseWire());
    }

    /// <summary>
    /// POST upload: one file of an entry to be sent in parts; answers the upload name, the chunk
    /// size and the number of parts.
    /// </summary>
    public async Task<IResult> StartUpload(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<UploadTxWire>(request);
        var caller = _accounts.RequireUser(AccessKey.From(request, tx.AccessKey));
        var upload = Announce(tx.Id, caller.Provider.Id, tx.Filename, tx.Bytes);
        return Wire.Json(new UploadTxResponseWire { UploadName = upload.UploadName, Parts = upload.Parts, ChunkSize = upload.ChunkSize, ResponseStatus = new ResponseStatusWire() });
    }

    /// <summary>
    /// POST upload/{uploadName}.part{n} (multipart, part "file"): one part of an announced upload;
    /// the last one to arrive joins them into the entry's file.
    /// </summary>
    public async Task<IResult> Part(HttpRequest request, string partName)
    {
        partName = DataStore.SafeFileName(partName);
        var mark = partName.LastIndexOf(PartMark, StringComparison.Ordinal);
        if (mark <= 0 || !int.TryParse(partName[(mark + PartMark.Length)..], out var number) || number < 0)
        {
            throw ApiException.BadRequest("A part is named <upload name>.part<n>.");
        }
        var uploadName = partName[..mark];
        var upload = DataStore.ReadJson<PendingUpload>(RecordPath(uploadName))
            ?? throw ApiException.NotFound($"No upload {uploadName} was announced.");
        if (number >= upload.Parts)
        {
            throw ApiException.BadRequest($"{uploadName} has {upload.Parts} parts.");
        }
        if (!request.HasFormContentType)
        {
            throw ApiException.BadRequest("Send the part as multipart/form-data.");
        }
        var form = await request.ReadFormAsync();
        var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault() ?? throw ApiException.BadRequest("The request has no file.");
        await using (var stream = file.OpenReadStream())
        {
            _store.WriteFile(Path.Combine(UploadsFolder, partName), stream);
        }
        Assemble(upload);
        return Wire.Json(new UploadTxResponseWire { UploadName = uploadName, Parts = upload.Parts, ChunkSize = upload.ChunkSize, ResponseStatus = new ResponseStatusWire() });
    }

    private string UploadsFolder => Path.Combine(_store.Root, "uploads");

    private string RecordPath(string uploadName) => Path.Combine(UploadsFolder, uploadName + ".json");

    /// <summary>
    /// Records an upload of an entry's file as {file}.{entryId:N}.{providerId}, cut as the app cuts
    /// it: 100 KiB chunks up to 5 MiB, 1 MiB above.
    /// </summary>
    private PendingUpload Announce(Guid entryId, int providerId, string fileName, long bytes)
    {
        fileName = DataStore.SafeFileName(fileName);
        if (entryId == Guid.Empty || bytes <= 0)
        {
            throw ApiException.BadRequest("An upload needs the entry id and the file's length.");
        }
        var chunk = bytes <= 5 * BigChunk ? SmallChunk : BigChunk;
        var upload = new PendingUpload
        {
            UploadName = $"{fileName}.{entryId:N}.{providerId}",
            EntryId = entryId,
            ProviderId = providerId,
            FileName = fileName,
            Bytes = bytes,
            ChunkSize = chunk,
            Parts = (int)((bytes + chunk - 1) / chunk),
        };
        lock (_store.Gate)
        {
            DataStore.WriteJson(RecordPath(upload.UploadName), upload);
        }
        return upload;
    }

    /// <summary>
    /// Once every part is in, writes them in order as the entry's file and drops the parts and the
    /// record; a join whose length differs from the announced one is refused.
    /// </summary>
    private void Assemble(PendingUpload upload)
    {
        lock (_store.Gate)
        {
            var parts = Enumerable.Range(0, upload.Parts).Select(n => Path.Combine(UploadsFolder, upload.UploadName + PartMark + n)).ToList();
            if (!File.Exists(RecordPath(upload.UploadName)) || !parts.All(File.Exists))
            {
                return;
            }
            var length = parts.Sum(p => new FileInfo(p).Length);
            if (length != upload.Bytes)
            {
                throw ApiException.BadRequest($"The parts of {upload.UploadName} make {length} bytes, not {upload.Bytes}.");
            }
            var target = Path.Combine(_store.EntryFolder(upload.ProviderId, upload.EntryId), "files", upload.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var output = File.Create(target))
            {
                foreach (var part in parts)
                {
                    using var input = File.OpenRead(part);
                    input.CopyTo(output);
                }
            }
            parts.ForEach(File.Delete);
            File.Delete(RecordPath(upload.UploadName));
        }
    }

    private sealed class ReceivedEntry
    {
        public DateTime Received { get; set; }

        public int ReceivedFrom { get; set; }

        public FormEntryDataWire Entry { get; set; }
    }

    private sealed class PendingUpload
    {
        public string UploadName { get; set; }

        public Guid EntryId { get; set; }

        public int ProviderId { get; set; }

        public string FileName { get; set; }

        public long Bytes { get; set; }

        public int ChunkSize { get; set; }

        public int Parts { get; set; }
    }
}
