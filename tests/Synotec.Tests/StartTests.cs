using Android.StandIn;

namespace Synotec.Tests;

/// <summary>
/// The start: StartupActivity through the Android stand-in, as the phone program runs it.
/// </summary>
[Collection("App")]
public sealed class StartTests
{
    [Fact]
    public void TheStartShowsTheLoginScreenAndBackLeaves()
    {
        using var phone = new Phone();
        Assert.Equal("LoginActivity", phone.Activity);
        phone.Number("Login ID");
        phone.Number("English");

        // LoginPR's step 1 checks the login id before asking the server.
        phone.Tap("Next");
        Assert.Equal("Login ID is required.", phone.LastToast);
        Assert.Equal("LoginActivity", phone.Activity);

        phone.Do("back");
        Assert.True(Host.HasExited);
    }
}
