// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// The key every call carries, made by the app's ServiceAccess: plain text
/// "deviceId|providerId|userId|appVersion|APPRAZR". It comes in the DTO's AccessKey, or (GETs and
/// uploads) in the "AccessKey" header or the accessKey query parameter.
/// </summary>
public sealed class AccessKey
{
    public const string AppCode = "APPRAZR";

    public Guid DeviceId { get; private init; }

    public int ProviderId { get; private init; }

    public int UserId { get; private init; }

    public string AppVersion { get; private init; }

    /// <summary>
    /// Made before anyone signed in: no provider and no user.
    /// </summary>
    public bool IsAnonymous => ProviderId == 0 && UserId == 0;

    /// <summary>
    /// The key of a request: the DTO's value when given, else the header, else the query.
    /// Refuses a missing or malformed key with UnauthorizedAccessException.
    /// </summary>
    public static AccessKey From(HttpRequest request, string bodyKey = null)
    {
        var text = bodyKey;
        if (string.IsNullOrEmpty(text))
        {
            text = request.Headers["AccessKey"].FirstOrDefault();
        }
        if (string.IsNullOrEmpty(text))
        {
            // Query names are matched in any case (accessKey, accesskey, AccessKey).
            text = request.Query["accessKey"].FirstOrDefault();
        }
        return Parse(text);
    }

    public static AccessKey Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw ApiException.Unauthorized("An access key is required.");
        }
        var parts = text.Trim().Split('|');
        if (parts.Length != 5
            || !Guid.TryParse(parts[0], out var deviceId)
            || !int.TryParse(parts[1], out var providerId)
            || !int.TryParse(parts[2], out var userId)
            || providerId < 0 || userId < 0
            || parts[4] != AppCode)
        {
            throw ApiException.Unauthorized("The access key is not valid.");
        }
        return new AccessKey { DeviceId = deviceId, ProviderId = providerId, UserId = userId, AppVersion = parts[3] };
    }
}
