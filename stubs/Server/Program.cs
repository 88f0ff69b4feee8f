// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// dotnet run --project stubs/Server [-- --urls http://127.0.0.1:5080] [--data FOLDER]
/// The URL also comes from SYNOTEC_SERVER_URL, the folder from SYNOTEC_SERVER_DATA (default:
/// server-data beside the binaries); a folder without data gets a copy of the example. `--hash-password TEXT` prints a password hash for
/// users.json and exits.
/// </summary>
public static class Program
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static int Main(string[] args)
    {
        var url = Option(args, "--urls") ?? Environment.GetEnvironmentVariable("SYNOTEC_SERVER_URL") ?? DefaultUrl;
        var data = Option(args, "--data") ?? Environment.GetEnvironmentVariable("SYNOTEC_SERVER_DATA")
            ?? Path.Combine(AppContext.BaseDirectory, "server-data");
        var password = Option(args, "--hash-password");
        if (password != null)
        {
            Console.WriteLine(PasswordHash.Create(password));
            return 0;
        }

        ServerApp.SeedDataFolder(Path.GetFullPath(data));
        var app = ServerApp.Build(Path.GetFullPath(data), url);
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            foreach (var address in app.Urls)
            {
                Console.WriteLine($"Backend stand-in: API {address}{ServerApp.ApiBase}/ (data {Path.GetFullPath(data)})");
            }
        });
        app.Run();
        return 0;
    }

    private static string Option(string[] args, string name)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == name && i + 1 < args.Length)
            {
                return args[i + 1];
            }
            if (args[i].StartsWith(name + "=", StringComparison.Ordinal))
            {
                return args[i][(name.Length + 1)..];
            }
        }
        return null;
    }
}
