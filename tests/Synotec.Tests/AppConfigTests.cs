using Synotec.Mobile;
using Synotec.Mobile.Models;

namespace Synotec.Tests;

/// <summary>
/// The backend URL setting: where AppConfig takes the API URLs from, how it keeps the saved one,
/// and how site roots and API URLs turn into each other.
/// </summary>
[Collection("App")]
public class AppConfigTests
{
    [Fact]
    public void SiteRootsAndApiUrlsTurnIntoEachOther()
    {
        Assert.Equal("http://127.0.0.1:5080", AppConfig.StripAPIFromUrl("http://127.0.0.1:5080/api/mobile/v2/"));
        Assert.Equal("https://example.org/field", AppConfig.StripAPIFromUrl("https://example.org/field/API/mobile/v2"));
        Assert.Equal("https://api.example.org", AppConfig.StripAPIFromUrl("https://api.example.org/"));
        Assert.Equal("https://example.org/apis", AppConfig.StripAPIFromUrl("https://example.org/apis"));

        Assert.Equal("http://127.0.0.1:5080/api/mobile/v2/", AppConfig.AddAPIToUrl(" http://127.0.0.1:5080/ "));
        Assert.Equal("https://example.org/field/api/mobile/v2/", AppConfig.AddAPIToUrl("https://example.org/field/api/mobile/v2/"));
        Assert.Null(AppConfig.AddAPIToUrl(null));
        Assert.Equal("", AppConfig.AddAPIToUrl(""));
    }

    [Fact]
    public void ApiUrlsComeFromTheEnvironmentAndASavedUrlMatchingNeitherIsReset()
    {
        RunningApp.Start();
        const string prod = "http://127.0.0.1:1/api/mobile/v2";
        const string test = "http://127.0.0.1:2/api/mobile/v2/";
        try
        {
            // No test backend: "test+" sign-ins use the production one; a saved URL of another
            // backend is replaced by it, and that is saved.
            Environment.SetEnvironmentVariable(AppConfig.ApiUrlVariable, prod);
            Environment.SetEnvironmentVariable(AppConfig.TestApiUrlVariable, null);
            AppConfig.Initialise();
            Assert.Equal(prod + "/", AppConfig.GetProdAPIUrl());
            Assert.Equal(prod + "/", AppConfig.GetTestAPIUrl());
            Assert.Equal(prod + "/", AppConfig.Settings.ApiServiceUrl);
            Assert.Equal(prod + "/", AppSettings.Load().ApiServiceUrl);

            // A saved test backend URL is kept while it is one of the two.
            Environment.SetEnvironmentVariable(AppConfig.TestApiUrlVariable, test);
            AppConfig.Settings.ApiServiceUrl = test;
            AppConfig.Settings.Save();
            AppConfig.Initialise();
            Assert.Equal(prod + "/", AppConfig.GetProdAPIUrl());
            Assert.Equal(test, AppConfig.GetTestAPIUrl());
            Assert.Equal(test, AppConfig.Settings.ApiServiceUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable(AppConfig.ApiUrlVariable, RunningApp.ApiUrl);
            Environment.SetEnvironmentVariable(AppConfig.TestApiUrlVariable, null);
            AppConfig.Initialise();
        }
        Assert.Equal(RunningApp.ApiUrl, AppConfig.Settings.ApiServiceUrl);
    }
}
