// Part of the stand-in for the app's backend (which can't be had here).

using System.Net;

namespace Synotec.Stubs.Server;

/// <summary>
/// The two web pages the app sends people to: TOTP enrolment (AppRedirect/EnrollApp2Fa, opened
/// by the app after TOTPEnrollmentException) and password reset (the link of a reset mail).
/// </summary>
public sealed class Pages
{
    private readonly DataStore _store;
    private readonly Sessions _enrolments;
    private readonly Sessions _resets;

    public Pages(DataStore store, Sessions enrolments, Sessions resets)
    {
        _store = store;
        _enrolments = enrolments;
        _resets = resets;
    }

    /// <summary>
    /// Makes a new secret for the user (pending until a sign-in gives a code made with it) and
    /// shows it with its otpauth:// link for an authenticator app.
    /// </summary>
    public IResult Enrol(HttpRequest request)
    {
        var userId = _enrolments.Peek(request.Query["sessionKey"].FirstOrDefault());
        if (userId == null)
        {
            return Page("Two-factor sign-in", "<p>This enrolment link has expired. Sign in again in the app.</p>", 404);
        }
        var secret = Totp.NewSecret();
        var user = _store.UpdateUser(int.Parse(userId), u => u.TotpPendingSecret = secret);
        var uri = $"otpauth://totp/Synotec:{Uri.EscapeDataString(user.LoginId)}?secret={secret}&issuer=Synotec";
        return Page("Two-factor sign-in",
            $"<p>Add this key to your authenticator app, then go back to the app and enter the code it shows.</p>"
            + $"<p>Key: <code id=\"secret\">{secret}</code></p><p><a id=\"otpauth\" href=\"{WebUtility.HtmlEncode(uri)}\">{WebUtility.HtmlEncode(uri)}</a></p>");
    }

    public IResult ResetForm(HttpRequest request)
    {
        var token = request.Query["token"].FirstOrDefault();
        if (_resets.Peek(token) == null)
        {
            return Page("Reset password", "<p>This reset link has expired. Ask for a new one in the app.</p>", 404);
        }
        return Page("Reset password",
            "<form method=\"post\" action=\"/account/reset\">"
            + $"<input type=\"hidden\" name=\"token\" value=\"{WebUtility.HtmlEncode(token)}\"/>"
            + "<label>New password <input type=\"password\" name=\"password\"/></label> <button type=\"submit\">Save</button></form>");
    }

    /// <summary>
    /// Sets the new password (within the policy of the user's first organisation).
    /// </summary>
    public async Task<IResult> Reset(HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        var token = form["token"].FirstOrDefault();
        var password = form["password"].FirstOrDefault() ?? string.Empty;
        var userId = _resets.Peek(token);
        if (userId == null)
        {
            return Page("Reset password", "<p>This reset link has expired. Ask for a new one in the app.</p>", 404);
        }
        var user = _store.FindUser(int.Parse(userId));
        var policy = user.Providers.Select(_store.Provider).FirstOrDefault(p => p != null)?.PasswordPolicy ?? new PasswordPolicyRecord();
        var min = Math.Max(1, policy.MinChars);
        if (password.Length < min || (policy.MaxChars > 0 && password.Length > policy.MaxChars))
        {
            var limits = policy.MaxChars > 0 ? $"{min} to {policy.MaxChars}" : $"at least {min}";
            return Page("Reset password", $"<p>The password must have {limits} characters. Go back and try again.</p>", 400);
        }
        _resets.Take(token);
        _store.UpdateUser(user.UserId, u =>
        {
            u.PasswordHash = PasswordHash.Create(password);
            u.LastPasswordChange = DateTime.UtcNow;
        });
        return Page("Reset password", "<p>Your password has been changed. Sign in with it in the app.</p>");
    }

    private static IResult Page(string title, string body, int status = 200)
    {
        var html = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>";
        return Results.Text(html, "text/html; charset=utf-8", null, status);
    }
}
