/*
 * Drives the phone app through its sign-in paths: password, choosing among organisations, offline,
 * a verification code, single sign-on, password recovery, demo, support strings and server
 * refusals. Every test starts its own Phone in a using block, types and taps by label, and then
 * checks the toasts, the activity name and what AppUser, AppConfig and Screen hold after the first
 * sync. Server settings are changed by editing the server's JSON files. Restart starts the app
 * again on the same phone. That is how the later tests check offline sign-in and settings read at
 * start.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile;
using Synotec.Mobile.Models;
using Synotec.Mobile.UI;
using DataStore = Synotec.Stubs.Server.DataStore;
using DeviceRecord = Synotec.Stubs.Server.DeviceRecord;

namespace Synotec.Tests;

/// <summary>
/// Signing in and the first sync, from the start through the phone program against the
/// backend stand-in.
/// </summary>
[Collection("App")]
public sealed class SignInTests
{
    /// <summary>
    /// Sign-in and the first sync run asynchronously, so callers wait on the activity name instead
    /// of asserting straight after the last input.
    /// </summary>
    private static void WaitForIconBoard(Phone phone)
    {
        phone.WaitFor(() => phone.Activity == "IconBoardActivity");
    }

    [Fact]
    public void PasswordSignInThenTheFirstSyncOpensTheIconBoard()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "alex@example.com");
        phone.Tap("Sign in");
        // An empty password is refused on the phone with its own toast, before a wrong password is
        // ever tried.
        Assert.Equal("Password is required.", phone.LastToast);

        phone.Type("Password", "harbour1!");
        // The password differs from the accepted one only in its first letter's case. The server
        // refuses it, and the app stays on the login screen. No tap follows the typing: the toast
        // is read straight after the password is entered.
        Assert.Equal(AppStrings.Current.CouldNotLogin, phone.LastToast);
        Assert.Equal("LoginActivity", phone.Activity);

        phone.Type("Password", "Harbour1!");
        WaitForIconBoard(phone);
        foreach (var icon in new[] { "Site inspection", "Sites", "Sites map", "Tasks", "Drafts", "History" })
        {
            phone.Number(icon);
        }
        // Assert.Single fails if the sign-in stored no account for the login ID, or more than one.
        var user = Assert.Single(AppUser.GetUsersInOrderOfLastSync("alex@example.com"));
        Assert.Equal(101, user.Id);
        Assert.False(user.NeedToCompleteLogin);
        Assert.Equal("Harbour Field Services", AppConfig.Provider.Name);
        Assert.Equal(6, Screen.GetAll<Screen>().Count);
        // Single throws unless exactly one icon-board screen was synced, and the user's start
        // screen must be that one.
        Assert.Equal(Screen.GetAll<Screen>(ScreenType.IconBoard).Single().ScreenKey, user.StartScreenKey);
        // The list of translation names is filled by the sync as well, not only the screens.
        Assert.Contains("Español", VirtualUI.T.GetTranslationNames());
    }

    [Fact]
    public void AUserInTwoOrganisationsPicksOneAndLaterSignsInOfflineToEither()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "sam@example.com").Type("Password", "Coastal2!");
        // The server answered with the organisations; the first is picked until another is.
        phone.Tap("Harbour Field Services").Tap("Coastal Inspections").Tap("Sign in");
        WaitForIconBoard(phone);
        phone.Number("Beach feedback");

        // Back on the phone later: the account it has, or "Other" to sign in to another one.
        phone.Restart();
        // After the restart the phone already knows an account for this login ID. Tapping "Other"
        // signs in to a further organisation instead of reusing the stored account. This second
        // online sign-in stores user 102.
        phone.Type("Login ID", "sam@example.com").Tap("Coastal Inspections").Tap("Other").Type("Password", "Coastal2!");
        phone.Tap("Sign in");
        WaitForIconBoard(phone);
        phone.Number("Site inspection");
        // One account per organisation, each kept on its own.
        Assert.Equal(new[] { 102, 104 }, AppUser.GetUsersInOrderOfLastSync("sam@example.com").Select(u => u.Id).Order());

        // Offline, the password can only be checked against the accounts already stored on the
        // phone.
        phone.Restart(online: false);
        phone.Type("Login ID", "sam@example.com");
        phone.Type("Password", "Coastal3!");
        // A password that no stored account has keeps the app on the login screen.
        Assert.Equal("LoginActivity", phone.Activity);
        // Switching from the second organisation back to the first, and typing its password, signs
        // in as user 102 without the server.
        phone.Tap("Coastal Inspections").Tap("Harbour Field Services").Type("Password", "Coastal2!");
        WaitForIconBoard(phone);
        phone.Number("Site inspection");
        Assert.Equal(102, AppConfig.User.Id);
    }

    [Fact]
    public void OfflineSignInTakesTheFinishedAccountNotANewerUnfinishedOne()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "alex@example.com").Type("Password", "Harbour1!");
        WaitForIconBoard(phone);
        // a later sign-in of the same account that was never finished is stored beside it
        var unfinished = Assert.Single(AppUser.GetUsersInOrderOfLastSync("alex@example.com"));
        // The only stored user is changed into a second record with Id 901, not finished, and with
        // a task check one day later. Upsert then keeps it beside user 101.
        unfinished.Id = 901;
        unfinished.NeedToCompleteLogin = true;
        unfinished.LastTaskCheck = unfinished.LastTaskCheck.AddDays(1);
        unfinished.Upsert();
        // The newer, unfinished record 901 is listed first, so the offline sign-in below must skip
        // it to reach 101.
        Assert.Equal(new[] { 901, 101 }, AppUser.GetUsersInOrderOfLastSync("alex@example.com", "Harbour1!").Select(u => u.Id));

        phone.Restart(online: false);
        phone.Type("Login ID", "alex@example.com").Type("Password", "Harbour1!");
        WaitForIconBoard(phone);
        Assert.Equal(101, AppConfig.User.Id);
    }

    [Fact]
    public void TotpWhenTheServerAsksForIt()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "casey@example.com").Type("Password", "Secure3!");
        phone.Number("Download an authenticator app");

        // The step is the whole number of 30-second periods since the Unix epoch. For example,
        // 1,000,000,020 seconds gives step 33,333,334.
        var code = Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // The code typed is one that cannot match: "111111" if the current code happens to be
        // "000000", otherwise "000000".
        phone.Type("Verification code", code == "000000" ? "111111" : "000000");
        Assert.Equal(AppStrings.Current.InvalidVerificationCode, phone.LastToast);

        // The code is worked out again here rather than reused. A 30-second boundary passed since
        // the wrong attempt still yields the current code.
        phone.Type("Verification code", Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30));
        WaitForIconBoard(phone);
        Assert.Equal(103, AppConfig.User.Id);
    }

    [Fact]
    public void ASingleSignOnRefusedThroughTheReturnLinkStaysOnTheLoginScreen()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "robin@example.com");
        // the identity provider's sign-in page is open outside the app; it sends the refusal back as the app's link
        phone.WaitFor(() => phone.Activity == "AppLinksActivity");
        // The return link carries error=access_denied, which the app turns into the single sign-on
        // failure toast.
        phone.Do("link melvilia://oidc?error=access_denied");
        Assert.Equal(AppStrings.Current.SSOLoginFailed, phone.LastToast);
        Assert.Equal("LoginActivity", phone.Activity);
        phone.Number("robin@example.com");
    }

    [Fact]
    public void ForgotPasswordMailsAResetLink()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "alex@example.com").Tap("Forgot password?");
        phone.Number("alex@example.com");
        phone.Tap("Send");
        phone.WaitFor(() => phone.LastToast == AppStrings.Current.RecoverySuccess);

        // Single fails unless the reset request left exactly one mail in the server's outbox
        // folder.
        var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(phone.ServerData, "outbox")).Single());
        Assert.Contains("To: alex@example.com", mail);
        // The reset link must start with the site address the phone uses, followed by the reset
        // path and a token.
        Assert.Contains(phone.Site + "/account/reset?token=", mail);
    }

    [Fact]
    public void DemoLoginWhereTheServerAllowsIt()
    {
        using var phone = new Phone();
        // The setting is read when the app starts, so each edit is followed by a restart before
        // the login screen is checked.
        phone.EditServer("server.json", s => s["DemoEnabled"] = false);
        phone.Restart();
        Assert.DoesNotContain("See a demo", phone.Screen);

        phone.EditServer("server.json", s => s["DemoEnabled"] = true);
        phone.Restart();
        phone.Tap("See a demo");
        WaitForIconBoard(phone);
        Assert.True(AppConfig.User.IsDemoUser);
        // The demo sign-in makes a demo account, user 900, and not a password account.
        Assert.Equal(900, AppConfig.User.Id);
    }

    [Fact]
    public void ASupportLoginStringSignsInAsThatUser()
    {
        using var phone = new Phone();
        // Parts are joined by '+': a new device Guid, provider 2, user 104, the mode "view", the
        // site address, and a last part that SupportLogin hands back as the password.
        phone.Type("Login ID", $"{Guid.NewGuid()}+2+104+view+{phone.Site}/+246810");
        WaitForIconBoard(phone);
        phone.Number("Beach feedback");
        Assert.True(AppConfig.User.IsSupportLogin);
        // The login ID in effect is that of user 104's account, not the typed support string.
        Assert.Equal("sam@example.com", AppConfig.User.LoginId);
    }

    [Fact]
    public void EachRefusalOfTheServerShowsItsOwnMessage()
    {
        using var phone = new Phone();
        phone.Type("Login ID", "alex@example.com");
        // Refused applies one edit to the first provider's file, types the accepted password
        // again, and expects the given toast with the app still on the login screen. The edits
        // build up, so each call starts from the file as the previous one left it.
        void Refused(Action<JsonObject> provider, string message)
        {
            phone.EditServer("providers/1/provider.json", provider);
            phone.Type("Password", "Harbour1!");
            Assert.Equal(message, phone.LastToast);
            Assert.Equal("LoginActivity", phone.Activity);
        }

        Refused(p => p["Status"] = "TrialEnded", AppStrings.Current.TrialPeriodEnded);
        Refused(p => p["Status"] = "Suspended", AppStrings.Current.AccountSuspendedMessage);

        // Another phone of another user counts already.
        new DataStore(phone.ServerData).SaveDevices(1, new List<DeviceRecord> { new DeviceRecord { DeviceId = Guid.NewGuid(), UserId = 102 } });
        Refused(p =>
        {
            p["Status"] = "Active";
            p["MaxDevices"] = 1;
        }, AppStrings.Current.DeviceLimitsMessage);
        Refused(p =>
        {
            // Status stays "Active" from the previous call. The device record saved above is still
            // in place when MaxUsers is set to 1.
            p["MaxDevices"] = 0;
            p["MaxUsers"] = 1;
        }, AppStrings.Current.UserLimitsMessage);
    }

    /// <summary>RFC 6238 code (HMAC-SHA1, 6 digits) of a base32 secret for a 30-second step.</summary>
    private static string Totp(string base32Secret, long step)
    {
        // Each base32 letter becomes its 5-bit position in the alphabet, written as binary padded
        // to five digits. Sixteen letters give 80 bits.
        var bits = string.Concat(base32Secret.Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
        // The bit string is cut into whole bytes, and any bits left over are dropped. 80 bits give
        // a 10-byte key.
        var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter must be an 8-byte big-endian value. BitConverter uses the machine's byte
        // order, so on little-endian machines the bytes are reversed.
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }
        var hash = HMACSHA1.HashData(key, counter);
        // The low four bits of the last hash byte choose where the 4 bytes are read. For example,
        // a last byte of 0x5a gives offset 10, so bytes 10 to 13 are used.
        var offset = hash[^1] & 0x0f;
        // Masking the first byte with 0x7f clears the top bit, so the 31-bit result is never
        // negative.
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        // The remainder modulo one million is padded to six digits, so 42 becomes "000042".
        return (value % 1000000).ToString("D6");
    }
}
