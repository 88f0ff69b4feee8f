/*
 * Holds the single provider record for the app: Get returns the first stored row, and the static
 * FromDownload creates or updates it from server data, then queues realtime transfers for its logo
 * and letterhead images. App configuration, metadata and password policy are kept as JSV strings
 * in the row and parsed into cached fields when first read; the setters serialize a new value and
 * clear the cache. The instance FromDownload replaces the configuration and compares custom icons
 * with the previous set, queueing downloads for new or changed ones and deleting the files of
 * removed ones. AppConfig.ReloadProvider is called after each save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using LiteDB;
using ServiceStack.Text;

namespace Synotec.Mobile.Models
{
    public class Provider
    {
        /// <summary>
        /// Caches for the JSV-backed properties below; null means the string is parsed again on the
        /// next read.
        /// </summary>
        private AppConfigData _config;
        private List<KeyValue> _metaData;
        private PasswordPolicyData _passwordPolicy;

        // ReSharper disable once InconsistentNaming
        [BsonId]
        public int Id { get; set; }

        public int VendorId { get; set; }

        public int MasterId { get; set; }

        public int BillingId { get; set; }

        public string Name { get; set; }

        public DateTime LastUpdated { get; set; }

        public bool HasLogo { get; set; }

        public bool HasLetterhead { get; set; }

        public string PrimaryUrl { get; set; }

        public string SecondaryUrl { get; set; }

        public string TertiaryUrl { get; set; }

        /// <summary>
        /// Kept encrypted: FromDownload encrypts it and DecryptPublicKey reverses that.
        /// </summary>
        public string PublicKey { get; set; }

        public string ETag { get; set; }

        public string TranslationsETag { get; set; }

        public string AppConfigJsv { get; set; }

        public string MetaDataJsv { get; set; }

        public string PasswordPolicyJsv { get; set; }

        public MeasurementType MeasurementType { get; set; }

        public string GlobalAppMapsUrl { get; set; }

        public bool TwoFAVerifyOnEachLogin { get; set; }

        public long? AppSessionExpiryTicks { get; set; }

        public override string ToString()
        {
            return Name;
        }

        [BsonIgnore]
        public string LogoPath
        {
            get
            {
                // Null when the provider has no logo, so callers must check before using the path.
                if (HasLogo)
                    return Path.Combine(AppConfig.ProvidersPath, LogoFileName);
                return null;
            }
        }

        /// <summary>
        /// File names include the Id; for example, Id 42 gives logo42.png here and lhead42.png for
        /// the letterhead, both under ProvidersPath.
        /// </summary>
        [BsonIgnore]
        public string LogoFileName => "logo" + Id + ".png";

        [BsonIgnore]
        public string LetterheadPath
        {
            get
            {
                if (HasLetterhead)
                    return Path.Combine(AppConfig.ProvidersPath, LetterheadFileName);
                return null;
            }
        }

        [BsonIgnore]
        public string LetterheadFileName => "lhead" + Id + ".png";

        public string DecryptPublicKey()
        {
            if (string.IsNullOrEmpty(PublicKey)) return null;
            return AppConfig.Crypto.DecryptString(PublicKey);
        }

        [BsonIgnore]
        public AppConfigData Config
        {
            get
            {
                // A missing JSV string is parsed as an empty object literal.
                if (_config == null)
                    _config =
                        TypeSerializer.DeserializeFromString<AppConfigData>(AppConfigJsv ?? "{}");
                return _config;
            }
            set
            {
                // Null is stored as a default object. Clearing the cache means the next read
                // returns a fresh copy parsed from the string, so changes made to an object
                // obtained earlier are not saved.
                AppConfigJsv = TypeSerializer.SerializeToString(value ?? new AppConfigData());
                _config = null;
            }
        }

        [BsonIgnore]
        public List<KeyValue> MetaData
        {
            get
            {
                // MetaData has no setter; code that changes MetaDataJsv must clear _metaData, as
                // FromDownload does.
                if (_metaData == null)
                    _metaData =
                        TypeSerializer.DeserializeFromString<List<KeyValue>>(MetaDataJsv ?? "[]");

                return _metaData;
            }
        }

        [BsonIgnore]
        public PasswordPolicyData PasswordPolicy
        {
            get
            {
                if (_passwordPolicy == null)
                    _passwordPolicy =
                        TypeSerializer.DeserializeFromString<PasswordPolicyData>(PasswordPolicyJsv ?? "{}");
                return _passwordPolicy;
            }
            set
            {
                PasswordPolicyJsv = TypeSerializer.SerializeToString(value ?? new PasswordPolicyData());
                _passwordPolicy = null;
            }
        }

        #region D/B Methods

        public static Provider Get()
        {
            // Only one provider row is expected; the first one found is returned, or null when
            // none is stored.
            return DbHelper.App.Execute(conn => conn.Collection<Provider>().FindAll().FirstOrDefault());
        }

        public void Create()
        {
            DbHelper.App.Execute(conn => conn.Insert(this));
        }

        public void Update()
        {
            DbHelper.App.Execute(conn => conn.Update(this));
        }

        public void Delete()
        {
            // Removing the provider also deletes every data source and the logo and letterhead
            // files.
            DbHelper.App.Execute(conn => conn.Delete(this));

            foreach (var dataSource in DataSource.GetAll())
                dataSource.Delete();

            if (AppConfig.FileSystem.FileExists(LogoPath))
                AppConfig.FileSystem.FileDelete(LogoPath);
            if (AppConfig.FileSystem.FileExists(LetterheadPath))
                AppConfig.FileSystem.FileDelete(LetterheadPath);
        }

        #endregion

        #region Constructor

        public static void FromDownload(ProviderData data)
        {
            // The flag is true when no provider is stored yet, and it selects Create below; an
            // existing row is updated instead.
            bool isUpdate = false;
            var dbModel = Get();
            if (dbModel == null)
            {
                dbModel = new Provider();
                isUpdate = true;
            }

            dbModel.Id = data.Id;
            dbModel.Name = data.Name;
            dbModel.MasterId = data.MasterId;
            dbModel.VendorId = data.VendorId;
            dbModel.BillingId = data.BillingId;
            // Each server URL goes through AddAPIToUrl before it is stored.
            dbModel.PrimaryUrl = AppConfig.AddAPIToUrl(data.PrimaryUrl);
            dbModel.SecondaryUrl = AppConfig.AddAPIToUrl(data.SecondaryUrl);
            dbModel.TertiaryUrl = AppConfig.AddAPIToUrl(data.TertiaryUrl);
            dbModel.PublicKey = AppConfig.Crypto.EncryptString(data.PublicKey);
            dbModel.HasLogo = data.HasLogo;
            dbModel.HasLetterhead = data.HasLetterhead;
            dbModel.ETag = data.ETag;
            dbModel.MetaDataJsv = data.MetaDataJsv;
            // MetaDataJsv was set directly, so the cached list is cleared to force it to be parsed
            // again.
            dbModel._metaData = null;
            dbModel.MeasurementType = data.MeasurementType;
            // Verification on each login is kept only when two-factor is enabled as well.
            dbModel.TwoFAVerifyOnEachLogin = data.IsTwoFAEnabled && data.TwoFAVerifyOnEachLogin;
            dbModel.GlobalAppMapsUrl = data.GlobalAppMapsUrl;
            dbModel.AppSessionExpiryTicks = data.AppSessionExpiryTicks;
            // This goes through the PasswordPolicy setter, which serializes the value into
            // PasswordPolicyJsv before the row is saved.
            dbModel.PasswordPolicy = data.PasswordPolicy;

            if (isUpdate)
                dbModel.Create();
            else
                dbModel.Update();

            // The reload comes after the save, so it sees the values just written.
            AppConfig.ReloadProvider();

            List<string> toDownload = new List<string>();
            // Image paths use the Id just assigned, and each image gets a realtime-priority
            // ProviderFile transfer aimed at that path.
            if (dbModel.HasLogo)
                toDownload.Add(dbModel.LogoPath);
            if (dbModel.HasLetterhead)
                toDownload.Add(dbModel.LetterheadPath);

            foreach (var path in toDownload)
            {
                var transfer = new Transfer()
                {
                    TransferType = TransferType.ProviderFile,
                    ProviderId = dbModel.Id,
                    FilePath = path,
                    Priority = Transfer.PRIORITY_REALTIME
                };
                transfer.Create();
            }
        }

        public void FromDownload(AppConfigData data, Transfer fromTransfer)
        {
            // The old icons are captured before the setter below clears the cached config; a
            // missing list counts as empty.
            var prevCustomIcons = Config.CustomIcons ?? new List<EntityTag>();

            Config = data;
            // The empty list is set on the newly parsed cached copy so the loops below can go
            // through it; AppConfigJsv still holds what was serialized from data.
            if (Config.CustomIcons == null)
                Config.CustomIcons = new List<EntityTag>();
            Update();

            AppConfig.ReloadProvider();

            // An icon is downloaded unless an old icon with the same Name has the same ETag and
            // Path; for example, an icon whose ETag changed is fetched again. Each transfer reuses
            // the priority of the transfer that delivered this config.
            foreach (var newIcon in Config.CustomIcons)
            {
                var oldIcon = prevCustomIcons.FirstOrDefault(o => o.Name == newIcon.Name);
                if (oldIcon != null && oldIcon.ETag == newIcon.ETag && oldIcon.Path == newIcon.Path)
                    continue;

                // The URL is the API service URL with its API part stripped, then a slash, then
                // the icon's Path.
                var transfer = new Transfer()
                {
                    TransferType = TransferType.PublicFile,
                    ProviderId = Id,
                    Url = AppConfig.StripAPIFromUrl(AppConfig.Settings.ApiServiceUrl) + "/" + newIcon.Path,
                    FilePath = FileLoader.GetCustomIconPath(newIcon.Name),
                    Priority = fromTransfer.Priority,
                    Details = newIcon.Name
                };
                transfer.Create();
            }

            // Icons whose Name no longer appears are removed from the device icon cache and
            // deleted, but only when a file for them exists.
            foreach (var oldIcon in prevCustomIcons)
            {
                var newIcon = Config.CustomIcons.FirstOrDefault(n => n.Name == oldIcon.Name);
                if (newIcon != null)
                    continue;

                var iconPath = FileLoader.GetCustomIconPathIfExists(oldIcon.Name);
                if (iconPath == null)
                    continue;

                AppConfig.DeviceInfo.RemoveFromIconCache(oldIcon.Name);
                AppConfig.FileSystem.FileDelete(iconPath);
            }
        }

        #endregion
    }
}
