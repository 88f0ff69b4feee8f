// Part of the stand-in for the app's backend (which can't be had here).

using ServiceStack.Text;

namespace Synotec.Stubs.Server;

/// <summary>
/// JSON as the app speaks it: ServiceStack.Text on both sides, so PascalCase names, enum names,
/// "/Date(ms)/" dates and 32-hex Guids. Names are read in any case; ISO dates are read too.
/// </summary>
public static class Wire
{
    private const string JsonType = "application/json; charset=utf-8";

    public static async Task<T> ReadAsync<T>(HttpRequest request) where T : new()
    {
        using var reader = new StreamReader(request.Body);
        var body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            return new T();
        }
        try
        {
            return JsonSerializer.DeserializeFromString<T>(body) ?? new T();
        }
        catch (Exception e)
        {
            throw ApiException.BadRequest("The request body is not valid JSON: " + e.Message);
        }
    }

    public static IResult Json(object response, int status = 200)
    {
        return Results.Text(JsonSerializer.SerializeToString(response, response.GetType()), JsonType, null, status);
    }

    /// <summary>
    /// {"ResponseStatus":{"ErrorCode":...,"Message":...,"Meta":{...}}}, which the app's
    /// JsonServiceClient turns into a WebServiceException.
    /// </summary>
    public static IResult Error(ApiException error)
    {
        var body = new ErrorResponse
        {
            ResponseStatus = new ResponseStatusWire { ErrorCode = error.ErrorCode, Message = error.Message, Meta = error.Meta },
        };
        return Json(body, error.Status);
    }

    /// <summary>
    /// UTC, whatever kind the reader gave (ISO dates with a zone come back as local time).
    /// </summary>
    public static DateTime ToUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Local => value.ToUniversalTime(),
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            _ => value,
        };
    }

    private sealed class ErrorResponse
    {
        public ResponseStatusWire ResponseStatus { get; set; }
    }
}

/// <summary>
/// ServiceStack's error block; an empty one (no ErrorCode) means success.
/// </summary>
public sealed class ResponseStatusWire
{
    public string ErrorCode { get; set; }

    public string Message { get; set; }

    public Dictionary<string, string> Meta { get; set; }
}
