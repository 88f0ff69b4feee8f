// Part of the stand-in for the app's backend (which can't be had here).

using System.Text.Json.Nodes;

namespace Synotec.Stubs.Server;

/// <summary>
/// The routes of the login screen: loginmethod, login, loginreset, appsettings and events.
/// </summary>
public sealed class LoginApi
{
    /// <summary>
    /// The login id the app sends for a support login (the real user comes in UserId).
    /// </summary>
    public const string SupportLoginId = "supportlogin@service.example";

    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(15);

    private readonly DataStore _store;
    private readonly Accounts _accounts;
    private readonly Payloads _payloads;
    private readonly Sessions _oidcSessions;
    private readonly Sessions _enrolments;
    private readonly Sessions _resets;

    public LoginApi(DataStore store, Accounts accounts, Payloads payloads, Sessions oidcSessions, Sessions enrolments, Sessions resets)
    {
        _store = store;
        _accounts = accounts;
        _payloads = payloads;
        _oidcSessions = oidcSessions;
        _enrolments = enrolments;
        _resets = resets;
    }

    /// <summary>
    /// GET loginmethod?accesskey&amp;loginId&amp;email: Direct, or for a user signing in through
    /// an identity provider the provider's OidcConfig with a new Session. Unknown ids get Direct,
    /// so the answer does not tell who has an account.
    /// </summary>
    public IResult LoginMethod(HttpRequest request)
    {
        _accounts.CheckPreLogin(AccessKey.From(request));
        var loginId = request.Query["loginId"].FirstOrDefault() ?? request.Query["email"].FirstOrDefault();
        var user = _store.FindUser(loginId);
        var method = user?.AuthMethod ?? "Direct";
        if (user == null || string.Equals(method, "Direct", StringComparison.OrdinalIgnoreCase))
        {
            return Wire.Json(new LoginMethodTxResponseWire { Method = "Direct" });
        }
        var provider = user.Providers.Select(_store.Provider).FirstOrDefault(p => p?.Oidc != null);
        if (provider == null)
        {
            return Wire.Json(new LoginMethodTxResponseWire { Method = "Direct" });
        }
        var config = (Dictionary<string, object>)Jsv.ToPlain(provider.Oidc);
        config["Session"] = _oidcSessions.Issue(user.LoginId, SessionLifetime);
        if (config.TryGetValue("Authority", out var authority) && authority is string path && path.StartsWith('/'))
        {
            // an Authority on this server (its identity provider stand-in)
            config["Authority"] = Payloads.Site(request) + path;
        }
        return Wire.Json(new LoginMethodTxResponseWire { Method = method, OidcConfig = config });
    }

    /// <summary>
    /// PUT login: sign-in (password, or the identity provider's subject with the session from
    /// loginmethod), organisation choice, TOTP, demo and support logins, and password change.
    /// </summary>
    public async Task<IResult> Login(HttpRequest request)
    {
        var login = await Wire.ReadAsync<LoginTxWire>(request);
        var key = AccessKey.From(request, login.AccessKey);
        var site = Payloads.Site(request);

        if (login.Password == null && login.NewPassword != null)
        {
            return ChangePassword(key, login, site);
        }
        _accounts.CheckPreLogin(key);
        if (login.DeviceId == Guid.Empty)
        {
            throw ApiException.BadRequest("DeviceId is required.");
        }
        if (string.Equals(login.LoginId, SupportLoginId, StringComparison.OrdinalIgnoreCase))
        {
            return SupportLogin(login, site);
        }
        if (login.IsDemo)
        {
            return DemoLogin(login, site);
        }

        var user = _store.FindUser(login.LoginId) ?? _store.FindUser(login.Email);
        if (user == null || !PasswordMatches(user, login))
        {
            throw ApiException.Unauthorized("The login id or password is incorrect.");
        }
        _accounts.CheckOSVersion(login.OS, login.OSVersion);

        var providers = user.Providers.Select(_store.Provider).Where(p => p != null).ToList();
        if (providers.Count == 0)
        {
            throw ApiException.Unauthorized("The user does not belong to any organisation.");
        }
        var provider = providers.Count == 1 ? providers[0] : providers.FirstOrDefault(p => p.Id == login.SelectedProviderId);
        if (provider == null)
        {
            // A user in several organisations picks one and signs in again with SelectedProviderId.
            return Wire.Json(new LoginTxResponseWire { Providers = providers.Select(p => _payloads.Provider(p, site)).ToList() });
        }
        Accounts.CheckActive(provider);
        user = CheckTotp(user, provider, login);
        _accounts.RegisterDevice(provider, user, login, false);
        return Wire.Json(new LoginTxResponseWire { User = Payloads.LoginUser(user, provider.Id, false), Provider = _payloads.Provider(provider, site) });
    }

    private bool PasswordMatches(UserRecord user, LoginTxWire login)
    {
        if (!string.IsNullOrEmpty(login.OidcSession))
        {
            // The session must be one loginmethod issued for this user; the app sends the
            // identity provider's subject as the password.
            var sessionLogin = _oidcSessions.Take(login.OidcSession);
            return sessionLogin != null
                && string.Equals(sessionLogin, user.LoginId, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(user.OidcSubject)
                && user.OidcSubject == login.Password;
        }
        return PasswordHash.Verify(login.Password, user.PasswordHash);
    }

    /// <summary>
    /// A user with a TOTP secret gives a code at each online sign-in. In an organisation with
    /// two-factor on, a user without one enrols first: the app opens the enrolment page
    /// (site/AppRedirect/EnrollApp2Fa?sessionKey=...), then signs in with a code from the new secret.
    /// </summary>
    private UserRecord CheckTotp(UserRecord user, ProviderRecord provider, LoginTxWire login)
    {
        var now = DateTime.UtcNow;
        if (!string.IsNullOrEmpty(user.TotpSecret))
        {
            if (string.IsNullOrWhiteSpace(login.TotpCode))
            {
                throw new ApiException(401, "TOTPRequiredException", _store.Settings().AuthenticatorAppUrl ?? string.Empty);
            }
            if (!Totp.Verify(user.TotpSecret, login.TotpCode, now))
            {
                throw new ApiException(401, "TOTPInvalidException", "The verification code is not valid.");
            }
            return user;
        }
        if (!provider.IsTwoFAEnabled)
        {
            return user;
        }
        if (!string.IsNullOrEmpty(user.TotpPendingSecret) && !string.IsNullOrWhiteSpace(login.TotpCode))
        {
            if (!Totp.Verify(user.TotpPendingSecret, login.TotpCode, now))
            {
                throw new ApiException(401, "TOTPInvalidException", "The verification code is not valid.");
            }
            return _store.UpdateUser(user.UserId, u =>
            {
                u.TotpSecret = u.TotpPendingSecret;
                u.TotpPendingSecret = null;
            });
        }
        // No host part: the app opens the page on the site it signs in to.
        throw new ApiException(401, "TOTPEnrollmentException", _enrolments.Issue(user.UserId.ToString(), SessionLifetime));
    }

    private IResult DemoLogin(LoginTxWire login, string site)
    {
        var settings = _store.Settings();
        var user = settings.DemoEnabled ? _store.FindUser(settings.DemoLoginId) : null;
        var provider = user?.Providers.Select(_store.Provider).FirstOrDefault(p => p != null);
        if (provider == null)
        {
            throw ApiException.Unauthorized("The demo is not available.");
        }
        Accounts.CheckActive(provider);
        _accounts.RegisterDevice(provider, user, login, true);
        return Wire.Json(new LoginTxResponseWire { User = Payloads.LoginUser(user, provider.Id, true), Provider = _payloads.Provider(provider, site) });
    }

    /// <summary>
    /// A support login acts as UserId in SelectedProviderId from the device in the support string;
    /// the password is the support PIN.
    /// </summary>
    private IResult SupportLogin(LoginTxWire login, string site)
    {
        var settings = _store.Settings();
        var user = _store.FindUser(login.UserId);
        var provider = _store.Provider(login.SelectedProviderId);
        if (!PasswordHash.Verify(login.Password, settings.SupportPinHash) || user == null || provider == null || !user.Providers.Contains(provider.Id) || user.IdIn(provider.Id) != login.UserId)
        {
            throw ApiException.Unauthorized("The support login is not valid.");
        }
        Accounts.CheckActive(provider);
        _accounts.RegisterDevice(provider, user, login, true);
        return Wire.Json(new LoginTxResponseWire { User = Payloads.LoginUser(user, provider.Id, false), Provider = _payloads.Provider(provider, site) });
    }

    /// <summary>
    /// Password = null with NewPassword: the signed-in user (from the access key) changes the
    /// password, under the provider's policy (PasswordPolicyException, Meta PasswordPolicyRule).
    /// </summary>
    private IResult ChangePassword(AccessKey key, LoginTxWire login, string site)
    {
        var caller = _accounts.RequireUser(key);
        var policy = caller.Provider.PasswordPolicy ?? new PasswordPolicyRecord();
        var password = login.NewPassword;
        string rule = null;
        if (string.IsNullOrWhiteSpace(password))
        {
            rule = "Required";
        }
        else if (policy.MinChars > 0 && password.Length < policy.MinChars)
        {
            rule = "MinLength";
        }
        else if (policy.MaxChars > 0 && password.Length > policy.MaxChars)
        {
            rule = "MaxLength";
        }
        else if (PasswordHash.Verify(password, caller.User.PasswordHash))
        {
            rule = "Reuse";
        }
        if (rule != null)
        {
            throw new ApiException(400, "PasswordPolicyException", $"The new password breaks the password policy ({rule}).",
                new Dictionary<string, string> { ["PasswordPolicyRule"] = rule });
        }
        var user = _store.UpdateUser(caller.User.UserId, u =>
        {
            u.PasswordHash = PasswordHash.Create(password);
            u.LastPasswordChange = DateTime.UtcNow;
        });
        return Wire.Json(new LoginTxResponseWire { User = Payloads.LoginUser(user, caller.Provider.Id, false), Provider = _payloads.Provider(caller.Provider, site) });
    }

    /// <summary>
    /// PUT loginreset: mails (into the data folder's outbox/) a link to the password reset page.
    /// </summary>
    public async Task<IResult> LoginReset(HttpRequest request)
    {
        var reset = await Wire.ReadAsync<LoginResetTxWire>(request);
        _accounts.CheckPreLogin(AccessKey.From(request, reset.AccessKey));
        if (!_store.Settings().ForgotPasswordEnabled)
        {
            return Wire.Json(new LoginResetTxResponseWire { Success = false, Message = "Password reset is not available." });
        }
        var user = _store.FindUser(reset.LoginId) ?? _store.FindUser(reset.Email);
        if (user == null || string.IsNullOrEmpty(user.PasswordHash))
        {
            return Wire.Json(new LoginResetTxResponseWire { Success = false, Message = $"No account signs in with {reset.LoginId ?? reset.Email} and a password." });
        }
        var token = _resets.Issue(user.UserId.ToString(), TimeSpan.FromHours(1));
        var mail = $"To: {user.Email ?? user.LoginId}\nSubject: Reset your password\n\n"
            + $"Open {Payloads.Site(request)}/account/reset?token={token} within an hour to choose a new password.\n";
        lock (_store.Gate)
        {
            var outbox = Path.Combine(_store.Root, "outbox");
            Directory.CreateDirectory(outbox);
            File.WriteAllText(Path.Combine(outbox, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-reset-{user.UserId}.txt"), mail);
        }
        return Wire.Json(new LoginResetTxResponseWire { Success = true });
    }

    /// <summary>
    /// PUT appsettings: server settings of the login screen, and the translations when the
    /// device's TranslationsTag is not current.
    /// </summary>
    public async Task<IResult> AppSettings(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<AppSettingsTxWire>(request);
        _accounts.CheckPreLogin(AccessKey.From(request, tx.AccessKey));
        var settings = _store.Settings();
        var (jsv, etag) = _store.Translations();
        return Wire.Json(new AppSettingsTxResponseWire
        {
            DemoEnabled = settings.DemoEnabled && _store.FindUser(settings.DemoLoginId) != null,
            ForgotPasswordEnabled = settings.ForgotPasswordEnabled,
            TranslationETag = etag,
            NewTranslationJsv = etag != null && etag != tx.TranslationsTag ? jsv : null,
            MapTileProvider = settings.MapTileProvider,
            MapTileUrl = settings.MapTileUrl,
            MapTileAttribution = settings.MapTileAttribution,
        });
    }

    /// <summary>
    /// POST events: device events, one JSON line each in events.jsonl.
    /// </summary>
    public async Task<IResult> Events(HttpRequest request)
    {
        var tx = await Wire.ReadAsync<DeviceEventTxWire>(request);
        _accounts.CheckPreLogin(AccessKey.From(request, tx.AccessKey));
        var received = DateTime.UtcNow.ToString("o");
        foreach (var item in tx.Data ?? new List<Dictionary<string, string>>())
        {
            var line = new JsonObject { ["Received"] = received };
            foreach (var pair in item)
            {
                line[pair.Key] = pair.Value;
            }
            _store.AppendLine("events.jsonl", line.ToJsonString());
        }
        return Wire.Json(new StatusResponseWire());
    }
}
