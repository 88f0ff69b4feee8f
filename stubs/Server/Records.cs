// Part of the stand-in for the app's backend (which can't be had here).

using System.Text.Json.Nodes;

namespace Synotec.Stubs.Server;

// What the data folder holds, as JSON files (layout in stubs/Server/README.md). Names are read in any
// case, enums as names; comments and trailing commas are allowed.

/// <summary>
/// server.json: settings of the whole server.
/// </summary>
public sealed class ServerSettings
{
    public bool DemoEnabled { get; set; }

    /// <summary>
    /// The user a demo login (LoginTx.IsDemo) signs in as.
    /// </summary>
    public string DemoLoginId { get; set; }

    public bool ForgotPasswordEnabled { get; set; }

    public string MapTileProvider { get; set; }

    public string MapTileUrl { get; set; }

    public string MapTileAttribution { get; set; }

    /// <summary>
    /// Sent with TOTPRequiredException: where to get an authenticator app.
    /// </summary>
    public string AuthenticatorAppUrl { get; set; }

    /// <summary>
    /// Hash of the digits that end a support login string.
    /// </summary>
    public string SupportPinHash { get; set; }

    /// <summary>
    /// Lowest OS version signed in or synced with, by OS name ("Android": "8"); lower gets BelowMinOSLevelException.
    /// </summary>
    public Dictionary<string, string> MinOSVersions { get; set; }

    /// <summary>
    /// Most new or changed tasks in one tasksearch answer (HasMoreTasks says more follow); 50 when unset.
    /// </summary>
    public int? TaskPageSize { get; set; }
}

public sealed class KeyValueRecord
{
    public string Key { get; set; }

    public string Val { get; set; }
}

/// <summary>
/// One entry of users.json.
/// </summary>
public sealed class UserRecord
{
    public int UserId { get; set; }

    /// <summary>
    /// The user's id in tasks (TaskData.AppUserId).
    /// </summary>
    public Guid AppUserId { get; set; }

    public string LoginId { get; set; }

    public string Email { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string PasswordHash { get; set; }

    /// <summary>
    /// The organisations (provider ids) the user belongs to.
    /// </summary>
    public List<int> Providers { get; set; } = new();

    /// <summary>
    /// The user's own id in organisations other than the first (provider id -> user id): the app
    /// keeps one account per organisation, stored by user id, so a person in two organisations
    /// has an id in each. Organisations not named here use UserId.
    /// </summary>
    public Dictionary<int, int> ProviderUserIds { get; set; }

    /// <summary>
    /// The user's id in that organisation.
    /// </summary>
    public int IdIn(int providerId)
    {
        return ProviderUserIds != null && ProviderUserIds.TryGetValue(providerId, out var id) ? id : UserId;
    }

    /// <summary>
    /// Direct, Oidc, WebForm or TypeSelect, as GET loginmethod answers it.
    /// </summary>
    public string AuthMethod { get; set; } = "Direct";

    /// <summary>
    /// For Oidc/TypeSelect users: the identity provider's "sub", which the app sends as password.
    /// </summary>
    public string OidcSubject { get; set; }

    /// <summary>
    /// AppUserConfig.UserType (e.g. Standard); null sets none.
    /// </summary>
    public string UserType { get; set; }

    public DateTime LastPasswordChange { get; set; }

    public List<KeyValueRecord> MetaData { get; set; }

    public List<KeyValueRecord> Groups { get; set; }

    /// <summary>
    /// Base32 TOTP secret; when set every online login asks for a code.
    /// </summary>
    public string TotpSecret { get; set; }

    /// <summary>
    /// Secret shown on the enrolment page; it becomes TotpSecret once a code made with it is given.
    /// </summary>
    public string TotpPendingSecret { get; set; }

    public string ExternalId { get; set; }
}

public sealed class PasswordPolicyRecord
{
    /// <summary>
    /// Basic, NIST_SP_800_63 or OWASP_2017; null for none.
    /// </summary>
    public string Type { get; set; }

    public int MinChars { get; set; }

    public int MaxChars { get; set; }
}

/// <summary>
/// providers/{id}/provider.json: one organisation.
/// </summary>
public sealed class ProviderRecord
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int VendorId { get; set; }

    public int MasterId { get; set; }

    public int BillingId { get; set; }

    /// <summary>
    /// Integration key hosted lists are called with.
    /// </summary>
    public string PublicKey { get; set; }

    /// <summary>
    /// Active, Suspended or TrialEnded; the last two refuse sign-in and sync with
    /// AccountSuspendedException.
    /// </summary>
    public string Status { get; set; } = "Active";

    /// <summary>
    /// 0 = no limit. Signed-in users and devices are counted in devices.json.
    /// </summary>
    public int MaxUsers { get; set; }

    public int MaxDevices { get; set; }

    public bool IsTwoFAEnabled { get; set; }

    public bool TwoFAVerifyOnEachLogin { get; set; }

    public string GlobalAppMapsUrl { get; set; }

    public string MeasurementType { get; set; } = "Metric";

    public long? AppSessionExpiryTicks { get; set; }

    public PasswordPolicyRecord PasswordPolicy { get; set; }

    public List<KeyValueRecord> MetaData { get; set; }

    /// <summary>
    /// ScreenKey of the start screen (an icon board); empty lets the app show all screens.
    /// </summary>
    public Guid StartScreenKey { get; set; }

    public int LogLevel { get; set; }

    /// <summary>
    /// MobileFeatureFlag bits (1 header access keys, 2 app-side chunking, 4 chunk all uploads);
    /// null leaves the device's flags as they are.
    /// </summary>
    public int? AppFeatureFlags { get; set; }

    /// <summary>
    /// The app settings (AppConfigData), sent as they are.
    /// </summary>
    public JsonObject AppConfig { get; set; }

    /// <summary>
    /// Single sign-on settings (OidcConfig) for Oidc and TypeSelect users; Session is made per request.
    /// </summary>
    public JsonObject Oidc { get; set; }
}

/// <summary>
/// providers/{id}/screens/{folder}/screen.json. The folder also holds the layout (layout.xml for a
/// form, layout.json or layout.jsv for the others), config.json, elements.json and files/.
/// </summary>
public sealed class ScreenRecord
{
    public Guid Id { get; set; }

    public Guid ScreenKey { get; set; }

    public string Name { get; set; }

    public string ExternalId { get; set; }

    /// <summary>
    /// Form, Listing, Detail, IconBoard, Mapping or Dynamic.
    /// </summary>
    public string ScreenType { get; set; }

    /// <summary>
    /// Published and Test screens are sent; Draft and Archived are not.
    /// </summary>
    public string Status { get; set; } = "Published";

    public int VersionNo { get; set; } = 1;

    public string Icon { get; set; }

    public int DisplayOrder { get; set; }

    public bool IsHidden { get; set; }

    public string ScreenTitleTestTag { get; set; }

    public List<Guid> DataSourceIds { get; set; }

    /// <summary>
    /// Names of files in files/ the app fetches with the screen.
    /// </summary>
    public List<string> MediaFiles { get; set; }

    /// <summary>
    /// Print template file name in files/.
    /// </summary>
    public string AppTemplateName { get; set; }

    public string UserTypeReqd { get; set; }

    public int DesignerRev { get; set; }
}

/// <summary>
/// providers/{id}/datasources/{name}.json: a list (headers and rows).
/// </summary>
public sealed class DataSourceRecord
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string ExternalId { get; set; }

    /// <summary>
    /// HeaderConfig list: Name, DataType, DisplayAt, DisableFilter, DisplayRules, RefId ...
    /// </summary>
    public JsonArray Headers { get; set; }

    /// <summary>
    /// Cells as text; the first cell is the row's key.
    /// </summary>
    public List<List<string>> Rows { get; set; } = new();

    public string Interaction { get; set; } = "None";

    public string InteractTarget { get; set; }

    public int InteractColumn { get; set; }

    /// <summary>
    /// RowSortOrder list: Header (column), Type (Asc, Desc).
    /// </summary>
    public JsonArray SortOrder { get; set; }

    /// <summary>
    /// HostedGet: the app gets the rows from the connector (HostedListApi), not with the list.
    /// </summary>
    public string ConnectorType { get; set; }

    /// <summary>
    /// JSV, e.g. {TargetUrl:~/hosted/lists}: "~/" is sent as this server's own address.
    /// </summary>
    public string ConnectorConfig { get; set; }

    public bool ApplyFiltersToAllScreens { get; set; } = true;
}

/// <summary>
/// providers/{id}/datasources-sent/{listId}/{etag}.json, written by the server: a list's headers and rows as sent
/// under that ETag.
/// </summary>
public sealed class SentRowsRecord
{
    public string HeadersJsv { get; set; }

    public List<List<string>> Rows { get; set; } = new();
}

public sealed class TaskActivityRecord
{
    public int SeqNo { get; set; }

    /// <summary>
    /// FillOutForm (RelatedId = form screen id), ReadDoc (RelatedId = document key) or Instruction.
    /// </summary>
    public string ActivityType { get; set; }

    public string Details { get; set; }

    public Guid RelatedId { get; set; }

    public Guid OutcomeId { get; set; }

    public bool IsComplete { get; set; }

    public bool IsOptional { get; set; }

    public DateTime? CompleteTime { get; set; }
}

public sealed class TaskFileRecord
{
    public string Name { get; set; }

    public string Desc { get; set; }

    public bool OnDemand { get; set; }
}

/// <summary>
/// providers/{id}/tasks/{name}.json: a task given to one user (AppUserId) or to any user of the
/// provider (the TaskCommon ids ...101 first available, ...102 first to claim, ...103 all).
/// </summary>
public sealed class TaskRecord
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string ExternalId { get; set; }

    public string Icon { get; set; }

    public Guid AppUserId { get; set; }

    public string AdditionalInfo { get; set; }

    public string UserNotes { get; set; }

    public double CompleteAtLat { get; set; }

    public double CompleteAtLon { get; set; }

    public string CompleteAtText { get; set; }

    public DateTime StartBy { get; set; }

    public DateTime CompleteBy { get; set; }

    public int PerformWithin { get; set; }

    /// <summary>
    /// Draft, Sent, Accepted, Rejected, InProgress or Completed. Draft and Completed tasks are not sent.
    /// </summary>
    public string Status { get; set; } = "Sent";

    public string StatusReason { get; set; }

    public bool UserCanReject { get; set; }

    public bool? UserMustClaim { get; set; }

    public bool? UserCanReassign { get; set; }

    public bool DisableNotes { get; set; }

    public bool? AutoComplete { get; set; }

    public DateTime? StartTime { get; set; }

    public DateTime? CompleteTime { get; set; }

    public double? ActualCompleteLat { get; set; }

    public double? ActualCompleteLon { get; set; }

    /// <summary>
    /// Files in the task's folder tasks/{name}/.
    /// </summary>
    public List<TaskFileRecord> Files { get; set; }

    public List<TaskActivityRecord> Activities { get; set; } = new();
}

/// <summary>
/// providers/{id}/docs/{name}.json: a published document; its file is docs/{name}/{FileName}.
/// Versions of one document share the DocKey.
/// </summary>
public sealed class DocRecord
{
    public Guid Id { get; set; }

    public Guid DocKey { get; set; }

    public string ExternalId { get; set; }

    public string Name { get; set; }

    public int VersionNo { get; set; } = 1;

    public string Description { get; set; }

    public string LanguagePref { get; set; }

    public bool LogUserHasRead { get; set; }

    public bool DownloadOnDemand { get; set; }

    public double ReadWithin { get; set; }

    public string Icon { get; set; }

    public int DisplayOrder { get; set; }

    /// <summary>
    /// Not shown on the icon board (e.g. read only from a task).
    /// </summary>
    public bool IsHidden { get; set; }

    public string FileName { get; set; }

    public Guid RelatedFormId { get; set; }
}

/// <summary>
/// providers/{id}/notifications.json: notices shown to the provider's users (UserIds null = all).
/// </summary>
public sealed class NotificationRecord
{
    public string Title { get; set; }

    public string Body { get; set; }

    public DateTime Sent { get; set; }

    public List<int> UserIds { get; set; }
}

/// <summary>
/// providers/{id}/devices.json (written by the server): the devices users signed in from. An
/// access key is taken only from a device its user signed in from; the limits count these.
/// </summary>
public sealed class DeviceRecord
{
    public Guid DeviceId { get; set; }

    public int UserId { get; set; }

    public string OS { get; set; }

    public string OSVersion { get; set; }

    public string Hardware { get; set; }

    public string Alias { get; set; }

    public string AppVersion { get; set; }

    public string PnsId { get; set; }

    /// <summary>
    /// Set by support to ask the device for its state (sent with usercontent; the device answers
    /// a new value once, uploading files/AppStateUp): e.g. "dump", "RETRIEVEALLINSTANCEXMLS",
    /// "x|path|...".
    /// </summary>
    public string DumpRequest { get; set; }

    public DateTime FirstSeen { get; set; }

    public DateTime LastSeen { get; set; }
}
