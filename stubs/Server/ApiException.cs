// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// A refused request: the HTTP status and the ServiceStack-style error the app reads
/// (ResponseStatus.ErrorCode, Message and Meta). Thrown anywhere in a handler; ServerApp turns it
/// into the answer.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string errorCode, string message, Dictionary<string, string> meta = null)
        : base(message)
    {
        Status = status;
        ErrorCode = errorCode;
        Meta = meta;
    }

    public int Status { get; }

    public string ErrorCode { get; }

    public Dictionary<string, string> Meta { get; }

    public static ApiException Unauthorized(string message)
    {
        return new ApiException(401, "UnauthorizedAccessException", message);
    }

    public static ApiException BadRequest(string message)
    {
        return new ApiException(400, "ArgumentException", message);
    }

    public static ApiException NotFound(string message)
    {
        return new ApiException(404, "FileNotFoundException", message);
    }
}
