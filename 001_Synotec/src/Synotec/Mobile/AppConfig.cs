using System;
using System.IO;
using System.Text;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Utils;
using TinyMessenger;

namespace Synotec.Mobile
{
    /// <summary>
    /// Static hub of the app: the platform services registered in IoC, the signed-in user and
    /// provider, the saved settings, the backend URLs and the storage folders.
    /// Start-up order (StartupActivity.AppInit): the platform registers FileSystemBase, DeviceBase,
    /// GeoBase, LoggerBase, StylesBase and NavigationBase in IoC, then calls Initialise, then
    /// registers UploadServiceBase and DownloadServiceBase, which are looked up on each use.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Environment variable holding the backend API URL, e.g. http://127.0.0.1:5000/api/mobile/v2/.
        /// The host (the phone program) sets it before the app starts; Initialise reads it once.
        /// No backend host or address is written in the code.
        /// </summary>
        public const string ApiUrlVariable = "SYNOTEC_API_URL";

        /// <summary>
        /// Environment variable holding the API URL used for "test+" sign-ins; when unset those
        /// sign-ins use the SYNOTEC_API_URL backend too.
        /// </summary>
        public const string TestApiUrlVariable = "SYNOTEC_TEST_API_URL";

        /// <summary>
        /// Path of the mobile API under a site root: AddAPIToUrl appends it, StripAPIFromUrl cuts
        /// the URL where "/api/" begins.
        /// </summary>
        private const string ApiPath = "/api/mobile/v2/";

        private static string _prodApiUrl;
        private static string _testApiUrl;

        public static IoCContainer IoC { get; } = new IoCContainer();

        public static TinyMessengerHub MessengerHub { get; } = new TinyMessengerHub();

        public static FileSystemBase FileSystem { get; private set; }
        public static DeviceBase DeviceInfo { get; private set; }
        public static GeoBase Geo { get; private set; }
        public static LoggerBase Logger { get; private set; }
        public static StylesBase Styles { get; private set; }
        public static NavigationBase Navigation { get; private set; }

        /// <summary>
        /// Registered after Initialise, so both are looked up in IoC on each use.
        /// </summary>
        public static UploadServiceBase UploadService => IoC.TryResolve(out UploadServiceBase service) ? service : null;
        public static DownloadServiceBase DownloadService => IoC.TryResolve(out DownloadServiceBase service) ? service : null;

        /// <summary>
        /// Null until Initialise has loaded them.
        /// </summary>
        public static AppSettings Settings { get; private set; }

        /// <summary>
        /// Set through SetUser; null while nobody is signed in.
        /// </summary>
        public static AppUser User { get; private set; }

        /// <summary>
        /// The provider record of the signed-in user's database; reloaded by SetUser and
        /// ReloadProvider.
        /// </summary>
        public static Provider Provider { get; private set; }

        /// <summary>
        /// The signed-in user's global values, loaded by SetUser.
        /// </summary>
        public static GlobalValues GlobalValues { get; private set; }

        public static CryptoHelper Crypto { get; set; }

        public static SupportLogin SupportLogin { get; set; }

        /// <summary>
        /// Null unless an app recording runs.
        /// </summary>
        public static AppRecorder Recorder { get; private set; }

        /// <summary>
        /// Web-form data; the mobile app never runs as a web form, so this stays null.
        /// </summary>
        public static string WebForm { get; private set; }

        /// <summary>
        /// Whether data files are written encrypted. Off: screen layouts written with it are read
        /// back as plain streams (the icon board, listing and XForm loaders open the files
        /// directly), so the files stay plain; the user's key still protects the stored ids and
        /// password.
        /// </summary>
        public static bool UseEncryption => false;

        /// <summary>
        /// True once nobody is signed in (before sign-in or after log-out); background transfers
        /// stop on it.
        /// </summary>
        public static bool IsEmpty => User == null;

        /// <summary>
        /// Language of the chosen translation; forms that offer it are shown in it.
        /// </summary>
        public static string Language => Settings?.CurrentTranslation;

        /// <summary>
        /// Files downloaded from the server (print templates) are UTF-8.
        /// </summary>
        public static Encoding ServerTextFileEncoding => Encoding.UTF8;

        /// <summary>
        /// Label of this branded build; the same brand name the code compares against elsewhere.
        /// </summary>
        public static string ApplicationLabel => "MELVILIA";

        /// <summary>
        /// Version of the app code (this assembly).
        /// </summary>
        public static string AppVersion => typeof(AppConfig).Assembly.GetName().Version?.ToString();

        /// <summary>
        /// The app code version followed by the platform build version, when the device reports
        /// one.
        /// </summary>
        public static string FullAppVersion
        {
            get
            {
                var build = DeviceInfo?.AppBuildVersion;
                return string.IsNullOrEmpty(build) || build == AppVersion ? AppVersion : AppVersion + " (" + build + ")";
            }
        }

        #region Colours

        public static string CurrentTitleColor1 => Configured(Provider?.Config?.TitleColor1, Styles.Color_DefaultBg1);
        public static string CurrentTitleColor2 => Configured(Provider?.Config?.TitleColor2, Styles.Color_DefaultBg2);
        public static string CurrentTitleColor3 => Configured(Provider?.Config?.TitleColor3, Styles.Color_DefaultBg3);

        /// <summary>
        /// The provider's nav-bar text colour, otherwise dark or white text, whichever reads on the
        /// first title colour.
        /// </summary>
        public static string CurrentTitleTextColor => Configured(Provider?.Config?.NavStyle?.Color, AppUtils.TextColorForBackground(CurrentTitleColor1));

        public static string CurrentBackgroundColor1 => Configured(Provider?.Config?.BgColor1, Styles.Color_DefaultBg1);
        public static string CurrentBackgroundColor2 => Configured(Provider?.Config?.BgColor2, Styles.Color_DefaultBg2);

        /// <summary>
        /// Null or empty when the provider sets no icon colour: icons are then left untinted.
        /// </summary>
        public static string CurrentIconColor => Provider?.Config?.IconColor;

        public static bool CurrentIconSetIsSolid => (Provider?.Config?.IconSet ?? IconSet.Default).IsSolid();

        private static string Configured(string configured, string fallback)
        {
            return string.IsNullOrEmpty(configured) ? fallback : configured;
        }

        #endregion

        #region Folders

        // Folders under the signed-in user's root; each is created on first use.
        public static string FormEntriesPath => UserFolder("entries");
        public static string ScreensPath => UserFolder("screens");
        public static string ProvidersPath => UserFolder("providers");
        public static string DataSourcesPath => UserFolder("datasources");
        public static string TasksPath => UserFolder("tasks");
        public static string DocsPath => UserFolder("docs");
        public static string IconsPath => UserFolder("icons");
        public static string FilesPath => UserFolder("files");

        /// <summary>
        /// Where the camera writes the JPEG it takes, in the temp folder.
        /// </summary>
        public static string TempImageCapturePath => TempFile("capture.jpg");

        /// <summary>
        /// Where a downloaded file is written; callers swap ".file" for the real extension.
        /// </summary>
        public static string TempFileCapturePath => TempFile("capture.file");

        private static string UserFolder(string name)
        {
            var path = Path.Combine(FileSystem.UserRoot, name);
            FileSystem.DirectoryCreate(path);
            return path;
        }

        private static string TempFile(string fileName)
        {
            FileSystem.DirectoryCreate(FileSystem.TempFilesRoot);
            return Path.Combine(FileSystem.TempFilesRoot, fileName);
        }

        #endregion

        /// <summary>
        /// Takes the platform services from IoC, reads the backend URLs from the environment and
        /// loads the saved settings. A saved server URL that is neither of the current backends
        /// (the host moved) is reset to the production one, so the services registered next
        /// start from a valid URL.
        /// </summary>
        public static void Initialise()
        {
            FileSystem = Resolve<FileSystemBase>();
            DeviceInfo = Resolve<DeviceBase>();
            Geo = Resolve<GeoBase>();
            Logger = Resolve<LoggerBase>();
            Styles = Resolve<StylesBase>();
            Navigation = Resolve<NavigationBase>();

            _prodApiUrl = ReadApiUrl(ApiUrlVariable);
            _testApiUrl = ReadApiUrl(TestApiUrlVariable);

            Settings = AppSettings.Load();
            if (Settings.ApiServiceUrl == null
                || (Settings.ApiServiceUrl != GetProdAPIUrl() && Settings.ApiServiceUrl != GetTestAPIUrl()))
            {
                Settings.ApiServiceUrl = GetProdAPIUrl();
                Settings.Save();
            }
        }

        private static T Resolve<T>() where T : class
        {
            if (IoC.TryResolve(out T service))
                return service;
            throw new InvalidOperationException(typeof(T).Name + " must be registered in AppConfig.IoC before AppConfig.Initialise");
        }

        private static string ReadApiUrl(string variable)
        {
            var url = Environment.GetEnvironmentVariable(variable)?.Trim();
            if (string.IsNullOrEmpty(url))
                return null;
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// The backend API URL from SYNOTEC_API_URL, always ending in "/"; null when it is unset.
        /// </summary>
        public static string GetProdAPIUrl()
        {
            return _prodApiUrl;
        }

        /// <summary>
        /// The API URL from SYNOTEC_TEST_API_URL, or the production one when that is unset.
        /// </summary>
        public static string GetTestAPIUrl()
        {
            return _testApiUrl ?? _prodApiUrl;
        }

        /// <summary>
        /// Site root of an API URL, without a trailing "/": "http://host:5000/api/mobile/v2/"
        /// gives "http://host:5000". A URL with no "/api/" path is only trimmed.
        /// </summary>
        public static string StripAPIFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
            var pathStart = url.IndexOf('/', schemeEnd < 0 ? 0 : schemeEnd + 3);
            var apiStart = pathStart < 0 ? -1 : (url + "/").IndexOf("/api/", pathStart, StringComparison.OrdinalIgnoreCase);
            return (apiStart < 0 ? url : url.Substring(0, apiStart)).TrimEnd('/');
        }

        /// <summary>
        /// API URL of a site root (a URL that already holds the API path gets it once); null or
        /// empty stays as it is, so a missing server stays missing.
        /// </summary>
        public static string AddAPIToUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return url;
            return StripAPIFromUrl(url.Trim()) + ApiPath;
        }

        /// <summary>
        /// Signs the user in (or out, with null): points the file system at the user's folder
        /// (moving a pre-migration user to its server id), then loads that user's provider and
        /// global values. A user without a server id yet (Id 0, before the first sign-in answer)
        /// has no folder, so no provider or global values either.
        /// </summary>
        public static void SetUser(AppUser user)
        {
            User = user;
            FileSystem.SetUserRoot(user?.Id ?? 0);
            user?.TryMigrate();
            ReloadProvider();
            // A crash report names the last user signed in, also after logout.
            if (user != null)
                CrashLog.Init(user, Provider);

            if (FileSystem.UserRoot == null)
            {
                GlobalValues = null;
                return;
            }
            var globalValues = new GlobalValues();
            globalValues.Load();
            GlobalValues = globalValues;
        }

        /// <summary>
        /// Reads the provider record again from the user's database; none without a user folder.
        /// </summary>
        public static void ReloadProvider()
        {
            Provider = FileSystem?.UserRoot == null ? null : Models.Provider.Get();
        }

        public static bool IsFeatureEnabled(MobileFeatureFlag flag)
        {
            return Settings != null && (Settings.EnabledFeatures & flag) == flag;
        }

        /// <summary>
        /// The user's choice, otherwise scroll bars only on devices without touch.
        /// </summary>
        public static bool ShouldShowScrollBars()
        {
            return User?.ShowScrollbars ?? !(DeviceInfo?.IsTouchEnabled ?? true);
        }
    }
}
