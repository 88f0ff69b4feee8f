// Part of the stand-in for the app's backend (which can't be had here). No OCR engine is served here: the route
// keeps the image the app sent (ocr/ in the provider's folder) and answers an empty text, i.e. nothing recognised.

namespace Synotec.Stubs.Server;

/// <summary>POST ocr?AccessKey&amp;ProcessFile=&lt;bool&gt; (multipart, part "file"): a plain string answer.</summary>
public sealed class OcrApi(DataStore store, Accounts accounts)
{
    public async Task<IResult> Recognise(HttpRequest request)
    {
        var caller = accounts.RequireUser(AccessKey.From(request));
        if (!request.HasFormContentType)
        {
            throw ApiException.BadRequest("Send the file as multipart/form-data.");
        }
        var form = await request.ReadFormAsync();
        var file = form.Files.GetFile("file") ?? throw ApiException.BadRequest("The request has no file.");
        await using (var stream = file.OpenReadStream())
        {
            store.WriteFile(Path.Combine(store.ProviderFolder(caller.Provider.Id), "ocr", DataStore.SafeFileName(file.FileName)), stream);
        }
        return Results.Text(string.Empty, "text/plain");
    }
}
