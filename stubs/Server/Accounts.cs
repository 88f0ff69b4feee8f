// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// Who is calling: the access key checked against the data folder.
/// </summary>
public sealed class Caller
{
    public AccessKey Key { get; init; }

    public UserRecord User { get; init; }

    public ProviderRecord Provider { get; init; }
}

/// <summary>
/// The checks on access keys and accounts shared by the routes.
/// </summary>
public sealed class Accounts
{
    private readonly DataStore _store;

    public Accounts(DataStore store)
    {
        _store = store;
    }

    /// <summary>
    /// For calls made before sign-in (login screen): any well-formed key, but a provider or user
    /// it names must exist, and the user must belong to the provider.
    /// </summary>
    public void CheckPreLogin(AccessKey key)
    {
        var provider = key.ProviderId == 0 ? null : _store.Provider(key.ProviderId)
            ?? throw ApiException.Unauthorized("The access key names an unknown organisation.");
        var user = key.UserId == 0 ? null : _store.FindUser(key.UserId)
            ?? throw ApiException.Unauthorized("The access key names an unknown user.");
        if (provider != null && user != null && (!user.Providers.Contains(provider.Id) || user.IdIn(provider.Id) != key.UserId))
        {
            throw ApiException.Unauthorized("The user does not belong to this organisation.");
        }
    }

    /// <summary>
    /// For calls of a signed-in user: the provider and user exist, the user belongs to the
    /// provider, has signed in from the key's device, its OS version is not below the minimum, and
    /// the organisation is not suspended.
    /// </summary>
    public Caller RequireUser(AccessKey key)
    {
        if (key.ProviderId == 0 || key.UserId == 0)
        {
            throw ApiException.Unauthorized("Sign in first.");
        }
        var provider = _store.Provider(key.ProviderId) ?? throw ApiException.Unauthorized("The access key names an unknown organisation.");
        var user = _store.FindUser(key.UserId) ?? throw ApiException.Unauthorized("The access key names an unknown user.");
        if (!user.Providers.Contains(provider.Id) || user.IdIn(provider.Id) != key.UserId)
        {
            throw ApiException.Unauthorized("The user does not belong to this organisation.");
        }
        var device = _store.Devices(provider.Id).FirstOrDefault(d => d.DeviceId == key.DeviceId && d.UserId == user.UserId)
            ?? throw ApiException.Unauthorized("This device has not signed in as this user.");
        CheckOSVersion(device.OS, device.OSVersion);
        CheckActive(provider);
        return new Caller { Key = key, User = user, Provider = provider };
    }

    /// <summary>
    /// BelowMinOSLevelException (the minimum as its message) for an OS version under the
    /// server's minimum for that OS: at sign-in, and on each later call from the version the
    /// device signed in with.
    /// </summary>
    public void CheckOSVersion(string os, string osVersion)
    {
        var minimums = _store.Settings().MinOSVersions;
        if (minimums == null || os == null || !minimums.TryGetValue(os, out var minimum))
        {
            return;
        }
        if (Version.TryParse(Normalise(minimum), out var required)
            && Version.TryParse(Normalise(osVersion), out var actual)
            && actual < required)
        {
            throw new ApiException(403, "BelowMinOSLevelException", minimum);
        }

        static string Normalise(string version)
        {
            var text = new string((version ?? string.Empty).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
            return text.Contains('.') ? text : text + ".0";
        }
    }

    /// <summary>
    /// AccountSuspendedException for a suspended organisation or an ended trial (the app tells
    /// them apart by "Trial" in the message).
    /// </summary>
    public static void CheckActive(ProviderRecord provider)
    {
        if (string.Equals(provider.Status, "Suspended", StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(403, "AccountSuspendedException", $"The account of {provider.Name} has been suspended.");
        }
        if (string.Equals(provider.Status, "TrialEnded", StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(403, "AccountSuspendedException", $"Trial period of {provider.Name} has ended.");
        }
    }

    /// <summary>
    /// Records that the user signed in from the device. A device or user the provider has not
    /// seen yet counts against its limits (DeviceLimitException, UserLimitException) unless
    /// exempt (support and demo logins).
    /// </summary>
    public void RegisterDevice(ProviderRecord provider, UserRecord user, LoginTxWire login, bool exemptFromLimits)
    {
        lock (_store.Gate)
        {
            var devices = _store.Devices(provider.Id);
            var record = devices.FirstOrDefault(d => d.DeviceId == login.DeviceId && d.UserId == user.UserId);
            if (record == null && !exemptFromLimits)
            {
                var deviceCount = devices.Select(d => d.DeviceId).Distinct().Count();
                if (provider.MaxDevices > 0 && devices.All(d => d.DeviceId != login.DeviceId) && deviceCount >= provider.MaxDevices)
                {
                    throw new ApiException(403, "DeviceLimitException", $"{provider.Name} has reached its limit of {provider.MaxDevices} devices.");
                }
                var userCount = devices.Select(d => d.UserId).Distinct().Count();
                if (provider.MaxUsers > 0 && devices.All(d => d.UserId != user.UserId) && userCount >= provider.MaxUsers)
                {
                    throw new ApiException(403, "UserLimitException", $"{provider.Name} has reached its limit of {provider.MaxUsers} users.");
                }
            }
            var now = DateTime.UtcNow;
            if (record == null)
            {
                record = new DeviceRecord { DeviceId = login.DeviceId, UserId = user.UserId, FirstSeen = now };
                devices.Add(record);
            }
            record.OS = login.OS;
            record.OSVersion = login.OSVersion;
            record.Hardware = login.Hardware;
            record.Alias = login.Alias;
            record.AppVersion = login.AppVersion;
            record.LastSeen = now;
            _store.SaveDevices(provider.Id, devices);
        }
    }

    /// <summary>
    /// Notes a sync from the device: when, and its push id when it sent one; returns its record.
    /// </summary>
    public DeviceRecord Touch(Caller caller, string pnsId)
    {
        lock (_store.Gate)
        {
            var devices = _store.Devices(caller.Provider.Id);
            var record = devices.First(d => d.DeviceId == caller.Key.DeviceId && d.UserId == caller.User.UserId);
            record.LastSeen = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(pnsId))
            {
                record.PnsId = pnsId;
            }
            _store.SaveDevices(caller.Provider.Id, devices);
            return record;
        }
    }
}
