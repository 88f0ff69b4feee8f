using System.Text.Json.Nodes;
using ServiceStack;
using TypeSerializer = ServiceStack.Text.TypeSerializer;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Stubs.Server;

namespace Synotec.Tests;

/// <summary>
/// The backend stand-in (stubs/Server), started in process on a free loopback port over a temp
/// copy of its example data, called with the app's DTOs through its JsonServiceClient.
/// </summary>
public sealed class BackendStandInTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed device id that Key and Login use unless a test passes another, so a key built after a
    /// default Login names the device that signed in.
    /// </summary>
    private static readonly Guid Device = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");

    /// <summary>
    /// A unique folder per test instance, so one test's edits never reach another; the server also
    /// writes its outbox mail and uploaded entry files here.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "synotec-server-" + Guid.NewGuid().ToString("N"));
    private Microsoft.AspNetCore.Builder.WebApplication _app;
    /// <summary>
    /// Set in InitializeAsync to the scheme, host and bound port, with no trailing slash.
    /// </summary>
    private string _site;

    /// <summary>
    /// Base address for JsonServiceClient; request names such as login or usercontent are appended
    /// to it, so it must end with a slash.
    /// </summary>
    private string Api => _site + "/api/mobile/v2/";

    public async System.Threading.Tasks.Task InitializeAsync()
    {
        // Copies the example data into the folder before Build is handed the same path.
        ServerApp.SeedDataFolder(_data);
        // Port 0 lets the operating system pick a free port, so concurrent runs do not collide on
        // a fixed one.
        _app = ServerApp.Build(_data, "http://127.0.0.1:0");
        await _app.StartAsync();
        // The real port is only known once the server is listening, so the address is read after
        // StartAsync; the trailing slash is trimmed so paths can be appended with their own slash.
        _site = _app.Urls.First().TrimEnd('/');
    }

    public async System.Threading.Tasks.Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        // The recursive delete removes the copied data along with anything the tests added, such
        // as outbox mail and uploads.
        Directory.Delete(_data, true);
    }

    /// <summary>
    /// Joins device, provider id, user id and two fixed fields with '|'; Key(1, 101) gives the
    /// default device followed by |1|101|1.0| and the fixed suffix. Login passes zeros because no
    /// user or provider is known before sign-in.
    /// </summary>
    private static string Key(int providerId, int userId, Guid? device = null)
    {
        return $"{device ?? Device}|{providerId}|{userId}|1.0|APPRAZR";
    }

    /// <summary>
    /// Signs in through PUT login and returns the reply; selectedProvider 0 leaves the organisation
    /// choice open and totp stays null unless a test gives a code. LoginId and Email carry the same
    /// text.
    /// </summary>
    private LoginTxResponse Login(string loginId, string password, int selectedProvider = 0, string totp = null, Guid? device = null)
    {
        var client = new JsonServiceClient(Api);
        var login = new LoginTx
        {
            AccessKey = Key(0, 0, device), LoginId = loginId, Email = loginId, Password = password, DeviceId = device ?? Device,
            OS = DeviceOS.Android, OSVersion = "14", AppVersion = "1.0", SelectedProviderId = selectedProvider, TotpCode = totp,
        };
        try
        {
            return client.PutAsync<LoginTxResponse>("login", login).Result;
        }
        catch (AggregateException e)
        {
            // Blocking on Result wraps a failed call in AggregateException; rethrowing the inner
            // exception lets Assert.Throws catch the WebServiceException with its StatusCode and
            // ErrorCode.
            throw e.InnerException!;
        }
    }

    /// <summary>
    /// Rewrites one provider's provider.json in place: parsed, changed by the callback, saved in
    /// compact form. This is how tests switch status, device limits, two-factor and feature flags
    /// between calls.
    /// </summary>
    private void EditProvider(int providerId, Action<JsonObject> edit)
    {
        var path = Path.Combine(_data, "providers", providerId.ToString(), "provider.json");
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        edit(json);
        File.WriteAllText(path, json.ToJsonString());
    }

    [Fact]
    public void LoginChecksThePassword()
    {
        var ok = Login("alex@example.com", "Harbour1!");
        Assert.Equal(101, ok.User.UserId);
        Assert.Equal("Alex", ok.User.FirstName);
        Assert.Equal(LoginAuthMethod.Direct, ok.User.AuthMethod);
        Assert.Equal(1, ok.Provider.Id);
        Assert.Equal("Harbour Field Services", ok.Provider.Name);
        Assert.True(ok.Provider.HasLogo);
        Assert.Equal(_site, ok.Provider.PrimaryUrl);

        // Only the case of the first letter differs, so the password check is case-sensitive; a
        // wrong password gives 401.
        var wrong = Assert.Throws<WebServiceException>(() => Login("alex@example.com", "harbour1!"));
        Assert.Equal(401, wrong.StatusCode);
        Assert.Equal("UnauthorizedAccessException", wrong.ErrorCode);
        // An unknown login gets the same error code as a wrong password.
        Assert.Equal("UnauthorizedAccessException", Assert.Throws<WebServiceException>(() => Login("nobody@example.com", "Harbour1!")).ErrorCode);
    }

    [Fact]
    public void AUserInTwoOrganisationsPicksOne()
    {
        // With no provider selected, a user in two organisations gets no User, only the providers
        // to choose from, in id order.
        var choice = Login("sam@example.com", "Coastal2!");
        Assert.Null(choice.User);
        Assert.Equal(new[] { 1, 2 }, choice.Providers.Select(p => p.Id));

        // Sending the chosen id back with the same credentials completes sign-in as that
        // organisation's user, id 104.
        var picked = Login("sam@example.com", "Coastal2!", selectedProvider: 2);
        Assert.Equal(104, picked.User.UserId);
        Assert.Equal("Coastal Inspections", picked.Provider.Name);

        // The organisations are not shown before the password is right.
        Assert.Equal("UnauthorizedAccessException", Assert.Throws<WebServiceException>(() => Login("sam@example.com", "nope")).ErrorCode);
    }

    [Fact]
    public void AUserWithTotpGivesACode()
    {
        // Without a code the server refuses with TOTPRequiredException, and its message starts
        // with an https address.
        var required = Assert.Throws<WebServiceException>(() => Login("casey@example.com", "Secure3!"));
        Assert.Equal("TOTPRequiredException", required.ErrorCode);
        Assert.StartsWith("https://", required.ErrorMessage);

        // Computed from the seeded secret and the current UTC time.
        var code = Totp.Code("JBSWY3DPEHPK3PXP", DateTime.UtcNow);
        // Picks a code that cannot equal the current one: 000000, or 111111 when the real code
        // happens to be 000000.
        var wrongCode = code == "000000" ? "111111" : "000000";
        Assert.Equal("TOTPInvalidException", Assert.Throws<WebServiceException>(() => Login("casey@example.com", "Secure3!", totp: wrongCode)).ErrorCode);
        Assert.Equal(103, Login("casey@example.com", "Secure3!", totp: code).User.UserId);
    }

    [Fact]
    public void DemoSupportResetAndTwoFactorEnrolment()
    {
        var client = new JsonServiceClient(Api);
        // A demo sign-in needs no login id and an empty password, and lands on provider 1 with a
        // demo user.
        var demo = client.PutAsync<LoginTxResponse>("login", new LoginTx { AccessKey = Key(0, 0), IsDemo = true, Password = string.Empty, DeviceId = Device }).Result;
        Assert.True(demo.User.IsDemo);
        Assert.Equal(1, demo.Provider.Id);

        // A support sign-in sends the support login and code plus the target user and provider ids
        // and returns that user; a fresh device id is used.
        var support = client.PutAsync<LoginTxResponse>("login", new LoginTx
        {
            AccessKey = Key(0, 0), LoginId = "supportlogin@service.example", Password = "246810", UserId = 104, SelectedProviderId = 2, DeviceId = Guid.NewGuid(),
        }).Result;
        Assert.Equal("sam@example.com", support.User.LoginId);
        Assert.Equal(2, support.Provider.Id);

        // A reset for a known login writes one mail into the outbox folder; Single fails if there
        // is none or more than one.
        var reset = client.PutAsync<LoginResetTxResponse>("loginreset", new LoginResetTx { AccessKey = Key(0, 0), LoginId = "alex@example.com", Email = "alex@example.com" }).Result;
        Assert.True(reset.Success);
        var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(_data, "outbox")).Single());
        // The link is the first run starting with http that ends in token= and word characters.
        var link = System.Text.RegularExpressions.Regex.Match(mail, @"http\S+token=\w+").Value;
        using var http = new HttpClient();
        Assert.Contains("New password", http.GetStringAsync(link).Result);
        // 6 is the length of "token=", so only the token value is kept.
        var token = link.Substring(link.IndexOf("token=") + 6);
        // Posting the token with a new password to the reset page changes the password, and the
        // Login that follows proves it.
        var page = http.PostAsync(_site + "/account/reset", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token, ["password"] = "Lighthouse9" })).Result;
        Assert.True(page.IsSuccessStatusCode);
        Assert.Equal(101, Login("alex@example.com", "Lighthouse9").User.UserId);
        // A reset for an unknown login reports Success false.
        Assert.False(client.PutAsync<LoginResetTxResponse>("loginreset", new LoginResetTx { AccessKey = Key(0, 0), LoginId = "nobody@example.com" }).Result.Success);

        // With two-factor on for provider 2, a user without a secret must enrol: sign-in fails
        // with TOTPEnrollmentException, whose message is the session key for the enrolment page.
        EditProvider(2, p => p["IsTwoFAEnabled"] = true);
        var enrol = Assert.Throws<WebServiceException>(() => Login("sam@example.com", "Coastal2!", selectedProvider: 2));
        Assert.Equal("TOTPEnrollmentException", enrol.ErrorCode);
        var enrolPage = http.GetStringAsync($"{_site}/AppRedirect/EnrollApp2Fa?sessionKey={enrol.ErrorMessage}").Result;
        // The page shows the new secret in a code element with id secret, and a code from it
        // completes sign-in.
        var secret = System.Text.RegularExpressions.Regex.Match(enrolPage, "<code id=\"secret\">(\\w+)</code>").Groups[1].Value;
        Assert.Equal(104, Login("sam@example.com", "Coastal2!", selectedProvider: 2, totp: Totp.Code(secret, DateTime.UtcNow)).User.UserId);
        // Once enrolled, the same user is asked for a code on provider 1 too, although only
        // provider 2 had two-factor switched on.
        Assert.Equal("TOTPRequiredException", Assert.Throws<WebServiceException>(() => Login("sam@example.com", "Coastal2!", selectedProvider: 1)).ErrorCode);
    }

    [Fact]
    public void SuspensionTrialAndLimitsRefuseSignIn()
    {
        // An ended trial and a suspension share the AccountSuspendedException code; only the
        // message tells them apart.
        EditProvider(1, p => p["Status"] = "TrialEnded");
        var trial = Assert.Throws<WebServiceException>(() => Login("alex@example.com", "Harbour1!"));
        Assert.Equal("AccountSuspendedException", trial.ErrorCode);
        Assert.Contains("Trial", trial.Message);

        EditProvider(1, p => p["Status"] = "Suspended");
        var suspended = Assert.Throws<WebServiceException>(() => Login("alex@example.com", "Harbour1!"));
        Assert.Equal("AccountSuspendedException", suspended.ErrorCode);
        Assert.DoesNotContain("Trial", suspended.Message);

        EditProvider(1, p =>
        {
            p["Status"] = "Active";
            // With one device allowed, two sign-ins from the default device both pass, so the
            // limit counts devices, not sign-ins.
            p["MaxDevices"] = 1;
        });
        Login("alex@example.com", "Harbour1!");
        Login("alex@example.com", "Harbour1!");
        // Another user on a new device is refused; the TOTP code is supplied so the refusal comes
        // from the device limit, not the code check.
        Assert.Equal("DeviceLimitException", Assert.Throws<WebServiceException>(() => Login("casey@example.com", "Secure3!", totp: Totp.Code("JBSWY3DPEHPK3PXP", DateTime.UtcNow), device: Guid.NewGuid())).ErrorCode);
    }

    [Fact]
    public void UserContentSendsAScreenOnlyWhenItsETagDiffers()
    {
        // Key(1, 101) is only accepted after this user has signed in from the key's device.
        Login("alex@example.com", "Harbour1!");
        var client = new JsonServiceClient(Api);
        // Empty tag lists mean the app holds nothing, so every screen and document comes back as
        // new.
        var request = new UserContentTx { AccessKey = Key(1, 101), ScreenTags = new List<EntityTag>(), DocTags = new List<EntityTag>() };

        var first = client.Post<UserContentTxResponse>("usercontent", request);
        // The seeded provider has six screens, all sent as new; StartScreenKey is the key of its
        // single IconBoard screen.
        Assert.Equal(6, first.ScreenIds.Count);
        Assert.Equal(6, first.NewScreens.Count);
        Assert.Equal(first.NewScreens.Single(s => s.ScreenType == Synotec.Common.ServiceModel.Screens.ScreenType.IconBoard).ScreenKey, first.StartScreenKey);
        Assert.Equal("#1565C0", first.AppConfig.IconColor);
        Assert.Equal("dd-MM-yyyy HH:mm", first.AppConfig.GetDateTimeFormat());
        Assert.NotNull(first.ProviderUpdate);
        Assert.Equal("Pump station safety notes", first.NewDocs.Single(d => d.Id == Assert.Single(first.DocIds)).Name);
        var form = first.NewScreens.Single(s => s.Name == "Site inspection");
        // The form's layout, config, elements and data source list arrive as separate text fields;
        // elements keep their seeded order, so index 11 is the signature element.
        Assert.Contains("http://www.w3.org/2002/xforms", form.LayoutJsv);
        Assert.True(TypeSerializer.DeserializeFromString<FormConfig>(form.ConfigJsv).CanKeepHistory);
        Assert.Equal("signature", TypeSerializer.DeserializeFromString<List<FormElement>>(form.ElementsJsv)[11].Name);
        Assert.Single(TypeSerializer.DeserializeFromString<List<Guid>>(form.DataSourceJsv));

        // Translations arrive as the JSV AppStrings reads.
        var strings = new AppStrings();
        // StoreTranslationJsv loads the translations sent, and SetTranslation takes the index of a
        // language name in GetTranslationNames.
        strings.StoreTranslationJsv(first.NewTranslationJsv);
        strings.SetTranslation(strings.GetTranslationNames().IndexOf("Español"));
        Assert.Equal("Cancelar", strings.Cancel);

        // Echoing each screen's ETag and the provider, translation and last-updated markers leaves
        // nothing differing, so the second reply still lists every screen id but sends no screens,
        // provider update or translations.
        request.ScreenTags = first.NewScreens.Select(s => new EntityTag { Id = s.Id, ETag = s.ETag }).ToList();
        request.ProviderTag = first.ProviderUpdate.ETag;
        request.TranslationsTag = first.TranslationETag;
        request.LastUpdated = first.LastUpdated;
        var second = client.Post<UserContentTxResponse>("usercontent", request);
        Assert.Equal(first.ScreenIds, second.ScreenIds);
        Assert.Empty(second.NewScreens);
        Assert.Null(second.ProviderUpdate);
        Assert.Null(second.NewTranslationJsv);

        var listing = Path.Combine(_data, "providers", "1", "screens", "sites-list", "screen.json");
        // Renaming one screen changes only that screen's ETag, so the third request with the old
        // tags gets just that screen back. The Replace only matches the seeded file's exact
        // spacing around the colon.
        File.WriteAllText(listing, File.ReadAllText(listing).Replace("\"Name\": \"Sites\"", "\"Name\": \"All sites\""));
        var third = client.Post<UserContentTxResponse>("usercontent", request);
        Assert.Equal("All sites", Assert.Single(third.NewScreens).Name);
    }

    [Fact]
    public void TheAccessKeyMustNameASignedInUserOfTheProvider()
    {
        var client = new JsonServiceClient(Api);
        // A well-formed key that is refused until its user has signed in from its device.
        var request = new UserContentTx { AccessKey = Key(1, 101) };
        // Not signed in from this device yet.
        Assert.Equal("UnauthorizedAccessException", Assert.Throws<WebServiceException>(() => client.Post<UserContentTxResponse>("usercontent", request)).ErrorCode);

        Login("alex@example.com", "Harbour1!");
        Assert.NotNull(client.Post<UserContentTxResponse>("usercontent", request).ScreenIds);
        // User 101 signed in on provider 1 only, so a key naming provider 2 gets 401, as does text
        // that is not a key at all.
        request.AccessKey = Key(2, 101);
        Assert.Equal(401, Assert.Throws<WebServiceException>(() => client.Post<UserContentTxResponse>("usercontent", request)).StatusCode);
        request.AccessKey = "not a key";
        Assert.Equal(401, Assert.Throws<WebServiceException>(() => client.Post<UserContentTxResponse>("usercontent", request)).StatusCode);
    }

    [Fact]
    public void TaskSearchSendsTheUsersTasks()
    {
        Login("alex@example.com", "Harbour1!");
        var client = new JsonServiceClient(Api);
        // The same ETag scheme as user content: empty tags fetch all of the user's tasks.
        var request = new TaskSearch { AccessKey = Key(1, 101), TaskTags = new List<EntityTag>() };

        var first = client.Post<TaskSearchResponse>("tasksearch", request);
        Assert.Equal(2, first.TaskIds.Count);
        var task = first.NewTasks.Single(t => t.ExternalId == "T-1001");
        Assert.Equal(Synotec.Common.TaskStatus.Sent, task.Status);
        Assert.Equal("Site inspection", task.Activities.Single(a => a.ActivityType == TaskActivityType.FillOutForm).Form.Name);
        Assert.Equal("alex@example.com", first.UserData.LoginId);

        // Tags carry the status as text along with Id and ETag; with all three matching, no task
        // is resent.
        request.TaskTags = first.NewTasks.Select(t => new EntityTag { Id = t.Id, ETag = t.ETag, Status = t.Status.ToString() }).ToList();
        Assert.Empty(client.Post<TaskSearchResponse>("tasksearch", request).NewTasks);
    }

    /// <summary>
    /// Shape for reading the list rows out of ItemsJsv; only the cell list is needed.
    /// </summary>
    private sealed class Row
    {
        public List<string> Data { get; set; }
    }

    [Fact]
    public void ListsNotificationsAndHeaderKeysFollowTheData()
    {
        // A feature-flag value of 1 on the provider reaches the app as ApiHeaderAccessKeys.
        EditProvider(1, p => p["AppFeatureFlags"] = 1);
        Login("alex@example.com", "Harbour1!");
        var client = new JsonServiceClient(Api);
        var content = client.Post<UserContentTxResponse>("usercontent", new UserContentTx { AccessKey = Key(1, 101) });
        Assert.Equal(MobileFeatureFlag.ApiHeaderAccessKeys, content.AppFeatureFlags);

        // The Sites screen names its list in DataSourceJsv, and its first id is the list
        // requested.
        var listId = TypeSerializer.DeserializeFromString<List<Guid>>(content.NewScreens.First(s => s.Name == "Sites").DataSourceJsv)[0];
        var appList = Guid.Parse("00000000-0000-0000-0000-000000000004");
        var gone = Guid.NewGuid();
        // Three ids: the Sites list, a fixed id and a random one the server never had. Only the
        // Sites list comes back updated and only the random id is reported deleted; the fixed id
        // appears in neither.
        var lists = client.Post<DataSourceTxResponse>("datasources", new DataSourceTx { AccessKey = Key(1, 101), Ids = new List<Guid> { listId, appList, gone } });
        var sites = Assert.Single(lists.Updateds);
        Assert.Equal(new[] { gone }, lists.Deleteds);
        // Column 3 of the list is a geo-coordinate column named Location; the first row's second
        // cell is checked.
        Assert.Equal("Location", TypeSerializer.DeserializeFromString<List<HeaderConfig>>(sites.HeadersJsv)[3].Name);
        Assert.Equal(ItemDataType.GeoCoordinate, TypeSerializer.DeserializeFromString<List<HeaderConfig>>(sites.HeadersJsv)[3].DataType);
        Assert.Equal("Harbour depot", TypeSerializer.DeserializeFromString<List<Row>>(sites.ItemsJsv)[0].Data[1]);
        // Sending the list's ETag back marks it as held and unchanged, so nothing is updated.
        var again = client.Post<DataSourceTxResponse>("datasources", new DataSourceTx
        {
            AccessKey = Key(1, 101), Ids = new List<Guid> { listId }, DataSourceTags = new List<EntityTag> { new() { Id = listId, ETag = sites.ETag } },
        });
        Assert.Empty(again.Updateds);

        // With ApiHeaderAccessKeys on, GETs carry the key in a header.
        var headerClient = new JsonServiceClient(Api);
        // On these GET requests the key travels as an AccessKey header instead of a request field.
        headerClient.Headers.Add("AccessKey", Key(1, 101));
        // lastchecked filters by send time: the later value returns one notice, the earlier one
        // both seeded notices.
        var notices = headerClient.Get<NotificationTxResponse>("notifications?userid=101&lastchecked=2025-01-07T00:00:00Z");
        Assert.Equal("Depot closed", Assert.Single(notices.Notifications).Title);
        Assert.Equal(2, headerClient.Get<NotificationTxResponse>("notifications?userid=101&lastchecked=2000-01-01T00:00:00Z").Notifications.Count);
    }

    [Fact]
    public void AnUploadedEntryFileIsStored()
    {
        Login("alex@example.com", "Harbour1!");
        var entry = Guid.NewGuid();
        // 5000 bytes of the values 0 to 250 repeating, so a truncated or shifted copy does not
        // compare equal.
        var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
        // No base address: PostFile gets the full URL, with the key and entry id in the query.
        var client = new JsonServiceClient();
        var url = $"{Api}files/FormEntryFileUp?accessKey={Key(1, 101)}&filename=photo.jpg&providerid=1&id={entry}";
        var reply = client.PostFile<FileTxResponse>(url, new MemoryStream(bytes), "photo.jpg", "application/octet-stream", "file");
        Assert.True(reply.ResponseStatus.IsSuccess());

        // The upload is stored under the entry's files folder in the provider's data.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_data, "providers", "1", "entries", entry.ToString(), "files", "photo.jpg")));
        using var http = new HttpClient();
        // The public media path joins the entry id and the file name with no separator.
        Assert.Equal(bytes, http.GetByteArrayAsync($"{_site}/entrymedia/1/{entry}photo.jpg").Result);
        Assert.Equal(bytes, http.GetByteArrayAsync($"{Api}files/FormEntryFileDown?accessKey={Key(1, 101)}&filename=photo.jpg&providerid=1&id={entry}").Result);
        // Asking for logo1.png returns the provider's logo.png.
        var logo = http.GetByteArrayAsync($"{Api}files/ProviderFile?accessKey={Key(1, 101)}&filename=logo1.png&providerid=1&id={Guid.Empty}").Result;
        Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "providers", "1", "logo.png")), logo);
        var banner = http.GetByteArrayAsync($"{Api}files/ScreenFile?accessKey={Key(1, 101)}&filename=inspection-banner.png&providerid=1&id=7e1c0a00-0000-4000-8000-000000000002").Result;
        Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "providers", "1", "screens", "site-inspection", "files", "inspection-banner.png")), banner);
        // layout.xml is not served through ScreenFile and gets 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, http.GetAsync($"{Api}files/ScreenFile?accessKey={Key(1, 101)}&filename=layout.xml&providerid=1&id=7e1c0a00-0000-4000-8000-000000000002").Result.StatusCode);
    }
}
