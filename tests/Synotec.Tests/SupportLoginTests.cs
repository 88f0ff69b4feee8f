/*
 * Checks the parsing of support sign-in strings. The parts are joined by '+': a device Guid,
 * provider, user, mode and URL, then optional flags, then a password. Both tests call SupportLogin
 * directly, without a running app.
 */
using Synotec.Mobile;

namespace Synotec.Tests;

public class SupportLoginTests
{
    /// <summary>
    /// A fixed device id, so the parsed DeviceId can be compared with the exact value.
    /// </summary>
    const string Device = "0f8fad5b-d9cb-469f-a165-70867728950e";

    [Fact]
    public void SupportLoginStringFillsEveryField()
    {
        var start = Guid.NewGuid();
        // The optional parts carry prefixes (nav:, val:, ss:). The last part, "1234", comes back
        // through the out parameter as the password.
        var login = SupportLogin.FromSupportLoginString($"{Device}+12+345+upload+http://127.0.0.1:5080/+nav:true+val:false+ss:{start}+1234", out var password);

        Assert.Equal(12, login.ProviderId);
        Assert.Equal(345, login.UserId);
        Assert.Equal(Guid.Parse(Device), login.DeviceId);
        Assert.True(login.UploadFormForReal);
        Assert.Equal("http://127.0.0.1:5080/", login.Url);
        Assert.True(login.AlwaysShowFormNavButtons);
        Assert.False(login.DisableFormValidation);
        Assert.Equal(start, login.StartScreen);
        Assert.Equal("1234", password);
    }

    [Fact]
    public void OptionalPartsDefaultAndOtherTextIsNoSupportLogin()
    {
        // With no optional parts and no password part, the flags stay false, StartScreen stays
        // Guid.Empty and the password is an empty string. The mode "view" leaves UploadFormForReal
        // false.
        var login = SupportLogin.FromSupportLoginString($"{Device}+12+345+view+http://127.0.0.1:5080/", out var password);
        Assert.False(login.UploadFormForReal);
        Assert.False(login.AlwaysShowFormNavButtons);
        Assert.Equal(Guid.Empty, login.StartScreen);
        Assert.Equal(string.Empty, password);

        Assert.False(SupportLogin.IsSupportLoginString("someone@example.org"));
        // Text that is not a support string gives null for both the login and the password, not an
        // empty password.
        Assert.Null(SupportLogin.FromSupportLoginString("someone@example.org", out password));
        Assert.Null(password);
    }
}
