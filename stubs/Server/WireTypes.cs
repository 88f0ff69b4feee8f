// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

// The server's own copies of the app's DTOs (Synotec.Common.ServiceModel.Mobile), with the same
// property names; the server does not reference the app. Enums travel as names, so they are
// strings here. Properties left null are not written.

public sealed class LoginTxWire
{
    public string AccessKey { get; set; }
    public int UserId { get; set; }
    public string Email { get; set; }
    public string LoginId { get; set; }
    public string Password { get; set; }
    public string NewPassword { get; set; }
    public Guid DeviceId { get; set; }
    public string OS { get; set; }
    public string OSVersion { get; set; }
    public string Hardware { get; set; }
    public string Alias { get; set; }
    public string AppVersion { get; set; }
    public int SelectedProviderId { get; set; }
    public bool IsDemo { get; set; }
    public string OidcSession { get; set; }
    public string TotpCode { get; set; }
}

/// <summary>
/// LoginTxResponse.User: the app reads it as a LoginTx.
/// </summary>
public sealed class LoginUserWire
{
    public int UserId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string LoginId { get; set; }
    public DateTime LastPasswordChange { get; set; }
    public string MetaDataJsv { get; set; }
    public string ConfigJsv { get; set; }
    public bool IsDemo { get; set; }
    public string AuthMethod { get; set; }
    public string UserExternalId { get; set; }
}

public sealed class LoginTxResponseWire
{
    public LoginUserWire User { get; set; }
    public ProviderWire Provider { get; set; }
    public List<ProviderWire> Providers { get; set; }
}

public sealed class PasswordPolicyWire
{
    public string Type { get; set; }
    public int MinChars { get; set; }
    public int MaxChars { get; set; }
}

public sealed class ProviderWire
{
    public int Id { get; set; }
    public int VendorId { get; set; }
    public int MasterId { get; set; }
    public int BillingId { get; set; }
    public string Name { get; set; }
    public string PrimaryUrl { get; set; }
    public string SecondaryUrl { get; set; }
    public string TertiaryUrl { get; set; }
    public string PublicKey { get; set; }
    public bool HasLogo { get; set; }
    public bool HasLetterhead { get; set; }
    public string ETag { get; set; }
    public string MetaDataJsv { get; set; }
    public bool IsTwoFAEnabled { get; set; }
    public bool TwoFAVerifyOnEachLogin { get; set; }
    public string GlobalAppMapsUrl { get; set; }
    public string MeasurementType { get; set; }
    public long? AppSessionExpiryTicks { get; set; }
    public PasswordPolicyWire PasswordPolicy { get; set; }
}

public sealed class LoginMethodTxResponseWire
{
    public string Method { get; set; }
    public Dictionary<string, object> OidcConfig { get; set; }
}

public sealed class LoginResetTxWire
{
    public string AccessKey { get; set; }
    public string Email { get; set; }
    public string LoginId { get; set; }
}

public sealed class LoginResetTxResponseWire
{
    public bool Success { get; set; }
    public string Message { get; set; }
}

public sealed class AppSettingsTxWire
{
    public string AccessKey { get; set; }
    public string TranslationsTag { get; set; }
}

public sealed class AppSettingsTxResponseWire
{
    public bool DemoEnabled { get; set; }
    public bool ForgotPasswordEnabled { get; set; }
    public string TranslationETag { get; set; }
    public string NewTranslationJsv { get; set; }
    public string MapTileProvider { get; set; }
    public string MapTileUrl { get; set; }
    public string MapTileAttribution { get; set; }
}

public sealed class DeviceEventTxWire
{
    public string AccessKey { get; set; }

    /// <summary>
    /// DeviceEventData, kept as the app sent it (values as text).
    /// </summary>
    public List<Dictionary<string, string>> Data { get; set; }
}

/// <summary>
/// The answer of calls whose only field is ResponseStatus (events, file uploads).
/// </summary>
public sealed class StatusResponseWire
{
    public ResponseStatusWire ResponseStatus { get; set; } = new();
}

public sealed class EntityTagWire
{
    public Guid Id { get; set; }
    public string ETag { get; set; }
    public string Status { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
}

public sealed class GeoPositionWire
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public double Accuracy { get; set; }
    public DateTime? Timestamp { get; set; }
}

public sealed class UserContentTxWire
{
    public string AccessKey { get; set; }
    public DateTime LastUpdated { get; set; }
    public string ProviderTag { get; set; }
    public string TranslationsTag { get; set; }
    public List<EntityTagWire> ScreenTags { get; set; }
    public List<EntityTagWire> DocTags { get; set; }
    public string PnsId { get; set; }
    public string AppVersion { get; set; }
    public GeoPositionWire Location { get; set; }
}

public sealed class ScreenDataWire
{
    public Guid Id { get; set; }
    public int ProviderId { get; set; }
    public string Name { get; set; }
    public string ExternalId { get; set; }
    public Guid ScreenKey { get; set; }
    public string ScreenType { get; set; }
    public string Status { get; set; }
    public DateTime LastUpdated { get; set; }
    public string ETag { get; set; }
    public int VersionNo { get; set; }
    public string Icon { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsHidden { get; set; }
    public string ScreenTitleTestTag { get; set; }
    public string DataSourceJsv { get; set; }
    public string MediaFileJsv { get; set; }
    public string BaseConfigJsv { get; set; }
    public string AppTemplateName { get; set; }
    public string LayoutJsv { get; set; }
    public string ConfigJsv { get; set; }
    public string ElementsJsv { get; set; }
}

public sealed class UserContentTxResponseWire
{
    public List<Guid> ScreenIds { get; set; }
    public List<ScreenDataWire> NewScreens { get; set; }
    public List<Guid> DocIds { get; set; }
    public List<DocDefinitionDataWire> NewDocs { get; set; }
    public Dictionary<string, object> AppConfig { get; set; }
    public ProviderWire ProviderUpdate { get; set; }
    public string NewTranslationJsv { get; set; }
    public string TranslationETag { get; set; }
    public string MetaDataJsv { get; set; }
    public string UserGroupsJsv { get; set; }
    public string ConfigJsv { get; set; }
    public Guid StartScreenKey { get; set; }
    public int LogLevel { get; set; }
    public DateTime LastUpdated { get; set; }

    /// <summary>
    /// MobileFeatureFlag bits as a number (a [Flags] enum); null keeps the device's.
    /// </summary>
    public int? AppFeatureFlags { get; set; }

    public string DumpRequest { get; set; }
}

public sealed class TaskSearchWire
{
    public string AccessKey { get; set; }
    public DateTime LastUpdated { get; set; }
    public List<EntityTagWire> TaskTags { get; set; }
}

public sealed class TaskFileWire
{
    public string Name { get; set; }
    public long FileSize { get; set; }
    public string Desc { get; set; }
    public bool OnDemand { get; set; }
}

public sealed class TaskActivityWire
{
    public int SeqNo { get; set; }
    public string ActivityType { get; set; }
    public string Details { get; set; }
    public Guid RelatedId { get; set; }
    public Guid OutcomeId { get; set; }
    public string ETag { get; set; }
    public bool IsComplete { get; set; }
    public bool IsOptional { get; set; }
    public ScreenDataWire Form { get; set; }
    public DocDefinitionDataWire Doc { get; set; }
}

public sealed class TaskDataWire
{
    public Guid Id { get; set; }
    public int ProviderId { get; set; }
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
    public string Status { get; set; }
    public string StatusReason { get; set; }
    public bool UserCanReject { get; set; }
    public bool? UserMustClaim { get; set; }
    public bool? UserCanReassign { get; set; }
    public bool DisableNotes { get; set; }
    public bool? AutoComplete { get; set; }
    public string ETag { get; set; }
    public List<TaskFileWire> Files { get; set; }
    public List<TaskActivityWire> Activities { get; set; }
}

public sealed class UserTxWire
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string LoginId { get; set; }
    public string MetaDataJsv { get; set; }
    public string AuthMethod { get; set; }
    public DateTime LastPasswordChange { get; set; }
    public string UserExternalId { get; set; }
}

public sealed class TaskSearchResponseWire
{
    public List<TaskDataWire> NewTasks { get; set; }
    public List<Guid> TaskIds { get; set; }
    public DateTime LastUpdated { get; set; }
    public UserTxWire UserData { get; set; }
    public bool HasMoreTasks { get; set; }
}

public sealed class TaskClaimWire
{
    public string AccessKey { get; set; }
    public Guid TaskId { get; set; }
}

public sealed class TaskClaimResponseWire
{
    public bool Success { get; set; }
}

public sealed class TaskReassignWire
{
    public string AccessKey { get; set; }
    public Guid TaskId { get; set; }
    public Guid? ReassignTo { get; set; }
    public string UserNotes { get; set; }
}

/// <summary>
/// KeyValue as the app reads it: Key = the user's AppUserId, Val = the name shown.
/// </summary>
public sealed class KeyValueWire
{
    public string Key { get; set; }
    public string Val { get; set; }
}

public sealed class TaskReassignResponseWire
{
    public List<KeyValueWire> AvailableUsers { get; set; }
    public bool Success { get; set; }
}

/// <summary>
/// TaskData as the app uploads it (Task.ToDTO).
/// </summary>
public sealed class TaskUpdateDataWire
{
    public Guid Id { get; set; }
    public int ProviderId { get; set; }
    public Guid AppUserId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime CompleteTime { get; set; }
    public double ActualCompleteLat { get; set; }
    public double ActualCompleteLon { get; set; }
    public string Status { get; set; }
    public string StatusReason { get; set; }
    public string UserNotes { get; set; }
    public List<TaskActivityUpdateWire> Activities { get; set; }
}

/// <summary>
/// TaskActivityData as the app uploads it (TaskActivity.ToDTO).
/// </summary>
public sealed class TaskActivityUpdateWire
{
    public int SeqNo { get; set; }
    public Guid OutcomeId { get; set; }
    public DateTime CompleteTime { get; set; }
}

public sealed class TaskUpdateWire
{
    public string AccessKey { get; set; }
    public TaskUpdateDataWire Task { get; set; }
}

public sealed class DocDefinitionDataWire
{
    public Guid Id { get; set; }
    public int ProviderId { get; set; }
    public Guid DocKey { get; set; }
    public string ExternalId { get; set; }
    public string Name { get; set; }
    public int VersionNo { get; set; }
    public string Description { get; set; }
    public string LanguagePref { get; set; }
    public DateTime LastUpdated { get; set; }
    public bool LogUserHasRead { get; set; }
    public bool DownloadOnDemand { get; set; }
    public double ReadWithin { get; set; }
    public string Icon { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsHidden { get; set; }
    public string FileName { get; set; }
    public Guid RelatedFormId { get; set; }
    public string ETag { get; set; }
}

public sealed class DownloadTxWire
{
    public string AccessKey { get; set; }
    public Guid Id { get; set; }
    public string Filename { get; set; }
    public string Type { get; set; }
}

/// <summary>
/// Filename is the name the parts are fetched under (GET download?Filename&amp;Partno).
/// </summary>
public sealed class DownloadTxResponseWire
{
    public string Filename { get; set; }
    public long Bytes { get; set; }
    public int Parts { get; set; }
    public string Type { get; set; }
    public Guid Id { get; set; }
}

public sealed class PushMessageWire
{
    public string Title { get; set; }
    public string Body { get; set; }
    public DateTime Received { get; set; }
}

public sealed class NotificationTxResponseWire
{
    public List<PushMessageWire> Notifications { get; set; }
    public DateTime LastChecked { get; set; }
}

public sealed class DataSourceTxWire
{
    public string AccessKey { get; set; }
    public List<Guid> Ids { get; set; }
    public DateTime LastUpdated { get; set; }
    public List<EntityTagWire> DataSourceTags { get; set; }
}

public sealed class DataSourceDataWire
{
    public Guid Id { get; set; }
    public int ProviderId { get; set; }
    public string Name { get; set; }
    public string ExternalId { get; set; }
    public string HeadersJsv { get; set; }
    public string ItemsJsv { get; set; }
    public string NewItemsJsv { get; set; }
    public List<string> DeletedItems { get; set; }
    public string Interaction { get; set; }
    public string InteractTarget { get; set; }
    public int InteractColumn { get; set; }
    public string ConnectorType { get; set; }
    public string ConnectorConfig { get; set; }
    public string SortOrderJsv { get; set; }
    public string ETag { get; set; }
    public bool ApplyFiltersToAllScreens { get; set; }
}

public sealed class DataSourceTxResponseWire
{
    public List<Guid> Deleteds { get; set; }
    public List<DataSourceDataWire> Updateds { get; set; }
    public DateTime LastUpdated { get; set; }
}

/// <summary>
/// RowData as the app stores list rows: the cells.
/// </summary>
public sealed class RowDataWire
{
    public List<string> Data { get; set; }
}

public sealed class FormEntryTxWire
{
    public string AccessKey { get; set; }
    public FormEntryDataWire Data { get; set; }
}

/// <summary>
/// A completed entry: the submission XML, the names of its files (sent after it), the step result.
/// </summary>
public sealed class FormEntryDataWire
{
    public Guid Id { get; set; }
    public int ProviderId { get; set; }
    public Guid FormId { get; set; }
    public Guid ScreenKey { get; set; }
    public Guid DeviceId { get; set; }
    public int UserId { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime CompleteTime { get; set; }
    public string XmlData { get; set; }
    public List<string> FileNames { get; set; }
    public string EmailTo { get; set; }
    public string StepsJsv { get; set; }
    public Dictionary<string, string> StepResult { get; set; }
    public Guid? TaskId { get; set; }
}

public sealed class ChunkedFileInfoTxWire
{
    public string AccessKey { get; set; }
    public List<UploadFileInfoWire> ChunkedFileInfos { get; set; }
}

public sealed class UploadFileInfoWire
{
    public Guid EntryId { get; set; }
    public int ProviderId { get; set; }
    public string FileName { get; set; }
    public int Bytes { get; set; }
    public string Type { get; set; }
}

public sealed class UploadTxWire
{
    public string AccessKey { get; set; }
    public Guid Id { get; set; }
    public string Filename { get; set; }
    public int Bytes { get; set; }
    public string Type { get; set; }
}

public sealed class UploadTxResponseWire
{
    public string UploadName { get; set; }
    public int Parts { get; set; }
    public int ChunkSize { get; set; }
    public ResponseStatusWire ResponseStatus { get; set; }
}
