// Part of the stand-in for the app's backend (which can't be had here).

namespace Synotec.Stubs.Server;

/// <summary>
/// Builds the app's payloads from the data folder's records.
/// </summary>
public sealed class Payloads
{
    private readonly DataStore _store;

    public Payloads(DataStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Site root of the request ("http://127.0.0.1:5080"): the provider's primary URL.
    /// </summary>
    public static string Site(HttpRequest request)
    {
        return $"{request.Scheme}://{request.Host}";
    }

    public ProviderWire Provider(ProviderRecord provider, string site)
    {
        return new ProviderWire
        {
            Id = provider.Id,
            VendorId = provider.VendorId,
            MasterId = provider.MasterId,
            BillingId = provider.BillingId,
            Name = provider.Name,
            PrimaryUrl = site,
            PublicKey = provider.PublicKey ?? string.Empty,
            HasLogo = File.Exists(_store.LogoPath(provider.Id)),
            HasLetterhead = File.Exists(_store.LetterheadPath(provider.Id)),
            ETag = _store.ProviderETag(provider.Id),
            MetaDataJsv = Jsv.Serialize(KeyValues(provider.MetaData)),
            IsTwoFAEnabled = provider.IsTwoFAEnabled,
            TwoFAVerifyOnEachLogin = provider.TwoFAVerifyOnEachLogin,
            GlobalAppMapsUrl = provider.GlobalAppMapsUrl,
            MeasurementType = provider.MeasurementType,
            AppSessionExpiryTicks = provider.AppSessionExpiryTicks,
            PasswordPolicy = provider.PasswordPolicy == null
                ? new PasswordPolicyWire()
                : new PasswordPolicyWire { Type = provider.PasswordPolicy.Type, MinChars = provider.PasswordPolicy.MinChars, MaxChars = provider.PasswordPolicy.MaxChars },
        };
    }

    public static LoginUserWire LoginUser(UserRecord user, int providerId, bool isDemo)
    {
        return new LoginUserWire
        {
            UserId = user.IdIn(providerId),
            FirstName = user.FirstName,
            LastName = user.LastName,
            Email = user.Email ?? user.LoginId,
            LoginId = user.LoginId,
            LastPasswordChange = Wire.ToUtc(user.LastPasswordChange),
            MetaDataJsv = Jsv.Serialize(KeyValues(user.MetaData)),
            ConfigJsv = UserConfigJsv(user),
            IsDemo = isDemo,
            AuthMethod = user.AuthMethod ?? "Direct",
            UserExternalId = user.ExternalId,
        };
    }

    public static UserTxWire UserTx(UserRecord user)
    {
        return new UserTxWire
        {
            FirstName = user.FirstName,
            LastName = user.LastName,
            Email = user.Email ?? user.LoginId,
            LoginId = user.LoginId,
            MetaDataJsv = Jsv.Serialize(KeyValues(user.MetaData)),
            AuthMethod = user.AuthMethod ?? "Direct",
            LastPasswordChange = Wire.ToUtc(user.LastPasswordChange),
            UserExternalId = user.ExternalId,
        };
    }

    /// <summary>
    /// AppUserConfig as JSV: "{UserType:Standard}", or "{}" with no user type.
    /// </summary>
    public static string UserConfigJsv(UserRecord user)
    {
        var config = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(user.UserType))
        {
            config["UserType"] = user.UserType;
        }
        return Jsv.Serialize(config);
    }

    /// <summary>
    /// A KeyValue list ({Key, Val}) as the app reads MetaDataJsv and UserGroupsJsv.
    /// </summary>
    public static List<Dictionary<string, string>> KeyValues(List<KeyValueRecord> items)
    {
        return (items ?? new List<KeyValueRecord>())
            .Select(i => new Dictionary<string, string> { ["Key"] = i.Key, ["Val"] = i.Val })
            .ToList();
    }

    public static ScreenDataWire Screen(StoredScreen screen, int providerId)
    {
        var record = screen.Record;
        var baseConfig = new Dictionary<string, object> { ["DesignerRev"] = record.DesignerRev };
        if (!string.IsNullOrEmpty(record.UserTypeReqd))
        {
            baseConfig["UserTypeReqd"] = record.UserTypeReqd;
        }
        return new ScreenDataWire
        {
            Id = record.Id,
            ProviderId = providerId,
            Name = record.Name,
            ExternalId = record.ExternalId,
            ScreenKey = record.ScreenKey,
            ScreenType = record.ScreenType,
            Status = record.Status,
            LastUpdated = screen.LastUpdated,
            ETag = screen.ETag,
            VersionNo = record.VersionNo,
            Icon = record.Icon,
            DisplayOrder = record.DisplayOrder,
            IsHidden = record.IsHidden,
            ScreenTitleTestTag = record.ScreenTitleTestTag,
            DataSourceJsv = record.DataSourceIds is { Count: > 0 } ? Jsv.Serialize(record.DataSourceIds) : null,
            MediaFileJsv = record.MediaFiles is { Count: > 0 } ? Jsv.Serialize(record.MediaFiles) : null,
            BaseConfigJsv = Jsv.Serialize(baseConfig),
            AppTemplateName = record.AppTemplateName,
            LayoutJsv = screen.Layout,
            ConfigJsv = screen.Config,
            ElementsJsv = screen.Elements,
        };
    }

    /// <summary>
    /// The screens the provider's users get: Published and Test ones (not Draft or Archived).
    /// </summary>
    public static bool IsDelivered(ScreenRecord screen)
    {
        return string.Equals(screen.Status, "Published", StringComparison.OrdinalIgnoreCase)
            || string.Equals(screen.Status, "Test", StringComparison.OrdinalIgnoreCase)
            || string.Equals(screen.Status, "TestLocked", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A document as the app gets it; text is its record file, folder holds its file.
    /// </summary>
    public static DocDefinitionDataWire Doc(DocRecord doc, string text, string folder, int providerId)
    {
        var path = Path.Combine(folder, DataStore.SafeFileName(doc.FileName));
        return new DocDefinitionDataWire
        {
            Id = doc.Id,
            ProviderId = providerId,
            DocKey = doc.DocKey,
            ExternalId = doc.ExternalId,
            Name = doc.Name,
            VersionNo = doc.VersionNo,
            Description = doc.Description,
            LanguagePref = doc.LanguagePref,
            LastUpdated = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.UnixEpoch,
            LogUserHasRead = doc.LogUserHasRead,
            DownloadOnDemand = doc.DownloadOnDemand,
            ReadWithin = doc.ReadWithin,
            Icon = doc.Icon,
            DisplayOrder = doc.DisplayOrder,
            IsHidden = doc.IsHidden,
            FileName = doc.FileName,
            RelatedFormId = doc.RelatedFormId,
            ETag = Jsv.ETag(text, File.Exists(path) ? File.ReadAllBytes(path) : null),
        };
    }

    public static DataSourceDataWire DataSource(DataSourceRecord list, int providerId)
    {
        var headersJsv = Jsv.FromJson(list.Headers) ?? "[]";
        var itemsJsv = Jsv.Serialize(list.Rows.Select(r => new RowDataWire { Data = r }).ToList());
        var sortJsv = Jsv.FromJson(list.SortOrder);
        return new DataSourceDataWire
        {
            Id = list.Id,
            ProviderId = providerId,
            Name = list.Name,
            ExternalId = list.ExternalId,
            HeadersJsv = headersJsv,
            ItemsJsv = itemsJsv,
            Interaction = list.Interaction ?? "None",
            InteractTarget = list.InteractTarget,
            InteractColumn = list.InteractColumn,
            ConnectorType = list.ConnectorType,
            ConnectorConfig = list.ConnectorConfig,
            SortOrderJsv = sortJsv,
            ETag = Jsv.ETag(list.Name, list.ExternalId, headersJsv, itemsJsv, list.Interaction, list.InteractTarget, list.InteractColumn,
                list.ConnectorType, list.ConnectorConfig, sortJsv, list.ApplyFiltersToAllScreens),
            ApplyFiltersToAllScreens = list.ApplyFiltersToAllScreens,
        };
    }

    /// <summary>
    /// Turns a full list payload into the change since rows sent earlier with the same headers: the rows that are
    /// new or differ (by key, the first cell) in NewItemsJsv and the keys no longer there in DeletedItems. False,
    /// and the payload stays full, when the headers differ.
    /// </summary>
    public static bool ToDelta(DataSourceDataWire data, DataSourceRecord list, SentRowsRecord sent)
    {
        if (sent == null || sent.HeadersJsv != data.HeadersJsv)
        {
            return false;
        }
        var before = new Dictionary<string, List<string>>();
        foreach (var row in sent.Rows.Where(r => r != null && r.Count > 0))
        {
            before[row[0] ?? ""] = row;
        }
        var keys = new HashSet<string>();
        var changed = new List<RowDataWire>();
        foreach (var row in list.Rows.Where(r => r != null && r.Count > 0))
        {
            keys.Add(row[0] ?? "");
            if (!before.TryGetValue(row[0] ?? "", out var old) || !old.SequenceEqual(row))
            {
                changed.Add(new RowDataWire { Data = row });
            }
        }
        data.ItemsJsv = null;
        data.NewItemsJsv = changed.Count > 0 ? Jsv.Serialize(changed) : null;
        data.DeletedItems = before.Keys.Where(k => !keys.Contains(k)).ToList();
        return true;
    }
}
