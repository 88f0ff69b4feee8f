// Part of the stand-in for the app's backend (which can't be had here).

using System.Net;

namespace Synotec.Stubs.Server;

/// <summary>
/// The server: the mobile API under /api/mobile/v2/ (the app's API URL setting is
/// http://127.0.0.1:PORT/api/mobile/v2/ and relative paths such as "login" are joined to it),
/// plus the site pages. Tests start it in process with Build(dataFolder, "http://127.0.0.1:0").
/// </summary>
public static class ServerApp
{
    public const string ApiBase = "/api/mobile/v2";

    /// <summary>
    /// The shipped example data folder, copied beside the binaries as ServerData/.
    /// </summary>
    public static string ExampleDataFolder => Path.Combine(AppContext.BaseDirectory, "ServerData");

    /// <summary>
    /// A server on a loopback URL (port 0 picks a free port; read it from app.Urls after
    /// StartAsync) reading and writing dataFolder.
    /// </summary>
    public static WebApplication Build(string dataFolder, string url)
    {
        var uri = new Uri(url);
        if (!uri.IsLoopback)
        {
            throw new ArgumentException("The stand-in server listens on loopback addresses only.", nameof(url));
        }
        if (!File.Exists(Path.Combine(dataFolder, "users.json")))
        {
            throw new ArgumentException($"{dataFolder} is not a data folder (no users.json).", nameof(dataFolder));
        }

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var store = new DataStore(dataFolder);
        var accounts = new Accounts(store);
        var payloads = new Payloads(store);
        var enrolments = new Sessions();
        var resets = new Sessions();
        var login = new LoginApi(store, accounts, payloads, new Sessions(), enrolments, resets);
        var content = new ContentApi(store, accounts, payloads);
        var files = new FileApi(store, accounts);
        var tasks = new TaskApi(store, accounts);
        var downloads = new DownloadApi(store, accounts);
        var entries = new EntryApi(store, accounts);
        var pages = new Pages(store, enrolments, resets);
        var routes = new RouteApi(accounts);
        var ocr = new OcrApi(store, accounts);
        var hostedLists = new HostedListApi(store);

        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (ApiException e)
            {
                await Wire.Error(e).ExecuteAsync(context);
            }
            catch (Exception e) when (!context.Response.HasStarted)
            {
                // As ServiceStack does: the exception's type name is the error code (e.g.
                // InvalidDataException for a data folder file that does not parse).
                await Wire.Error(new ApiException(500, e.GetType().Name, e.Message)).ExecuteAsync(context);
            }
        });

        var api = app.MapGroup(ApiBase);
        api.MapGet("/loginmethod", login.LoginMethod);
        api.MapPut("/login", login.Login);
        api.MapPut("/loginreset", login.LoginReset);
        api.MapPut("/appsettings", login.AppSettings);
        api.MapPost("/events", login.Events);
        api.MapPost("/usercontent", content.UserContent);
        api.MapPost("/tasksearch", content.TaskSearch);
        api.MapPut("/taskclaim", tasks.Claim);
        api.MapPut("/taskreassign", tasks.Reassign);
        api.MapPost("/taskupdate", tasks.Update);
        api.MapPost("/download", downloads.Start);
        api.MapGet("/download", downloads.Part);
        api.MapPost("/datasources", content.DataSources);
        api.MapGet("/notifications", content.Notifications);
        api.MapGet("/maprouting", routes.MapRouting);
        api.MapGet("/files/{transferType}", (HttpRequest r, string transferType) => files.Download(r, transferType, null));
        api.MapGet("/files/{transferType}/{filename}", (HttpRequest r, string transferType, string filename) => files.Download(r, transferType, filename));
        api.MapPost("/files/{transferType}", (HttpRequest r, string transferType) => files.Upload(r, transferType, null));
        api.MapPost("/files/{transferType}/{filename}", (HttpRequest r, string transferType, string filename) => files.Upload(r, transferType, filename));
        api.MapPost("/ocr", ocr.Recognise);
        api.MapPost("/formentry", entries.FormEntry);
        api.MapPost("/upload/chunkedfileinfo", entries.ChunkedFileInfo);
        api.MapPost("/upload", entries.StartUpload);
        api.MapPost("/upload/{partName}", (HttpRequest r, string partName) => entries.Part(r, partName));
        // Anything else under the API answers in the app's error format.
        api.Map("/{**rest}", (HttpRequest r) => Wire.Error(ApiException.NotFound($"{r.Method} {r.Path} is not served by this stand-in.")));

        app.MapMethods("/entrymedia/{providerId:int}/{**rest}", new[] { "GET", "HEAD" }, (int providerId, string rest) => files.EntryMedia(providerId, rest));
        app.MapGet("/hosted/lists", hostedLists.Lists);
        app.MapGet("/AppRedirect/EnrollApp2Fa", pages.Enrol);
        app.MapGet("/account/reset", pages.ResetForm);
        app.MapPost("/account/reset", pages.Reset).DisableAntiforgery();
        // No identity provider can be had here: a plain stand-in of one at /oidc (an Authority "/oidc"
        // in a provider's Oidc settings), enough for the app to start a sign-in. It signs nobody in:
        // its sign-in page is only opened outside the app, it has no keys and refuses every code.
        app.MapGet("/oidc/.well-known/openid-configuration", (HttpRequest r) =>
        {
            var issuer = Payloads.Site(r) + "/oidc";
            return Wire.Json(new Dictionary<string, string> { ["issuer"] = issuer, ["authorization_endpoint"] = issuer + "/authorize", ["token_endpoint"] = issuer + "/token", ["jwks_uri"] = issuer + "/jwks" });
        });
        app.MapGet("/oidc/jwks", () => Wire.Json(new Dictionary<string, object> { ["keys"] = new object[0] }));
        app.MapPost("/oidc/token", () => Wire.Json(new Dictionary<string, string> { ["error"] = "invalid_grant" }, 400));
        return app;
    }

    /// <summary>
    /// Copies the example data folder into target (made if missing) unless target already holds
    /// a data folder; returns target.
    /// </summary>
    public static string SeedDataFolder(string target, string source = null)
    {
        source ??= ExampleDataFolder;
        if (File.Exists(Path.Combine(target, "users.json")))
        {
            return target;
        }
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(file, destination, true);
        }
        return target;
    }
}
