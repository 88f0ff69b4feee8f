// Part of the stand-in for the app's backend (which can't be had here).

using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Synotec.Stubs.Server;

/// <summary>
/// Short-lived keys the server hands out and takes back once: sign-in sessions (OidcConfig.Session),
/// TOTP enrolment sessions and password reset tokens. Kept in memory: a restart forgets them.
/// </summary>
public sealed class Sessions
{
    private readonly ConcurrentDictionary<string, (string Value, DateTime Expires)> _items = new();

    public string Issue(string value, TimeSpan lifetime)
    {
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _items[key] = (value, DateTime.UtcNow + lifetime);
        return key;
    }

    /// <summary>
    /// The value of a key that has not expired, or null.
    /// </summary>
    public string Peek(string key)
    {
        if (string.IsNullOrEmpty(key) || !_items.TryGetValue(key, out var item))
        {
            return null;
        }
        if (item.Expires < DateTime.UtcNow)
        {
            _items.TryRemove(key, out _);
            return null;
        }
        return item.Value;
    }

    /// <summary>
    /// Like Peek, and the key is used up.
    /// </summary>
    public string Take(string key)
    {
        var value = Peek(key);
        if (value != null)
        {
            _items.TryRemove(key, out _);
        }
        return value;
    }
}
