/*
 * Keeps a mobile screen definition as a LiteDB record and stores its layout, config and element
 * files in a folder named after the screen Id. FromDownload takes server ScreenData, inserts or
 * updates the record, writes those files, and queues Transfer records for the print template,
 * unknown data sources and missing media files. The data source ids, media file names and base
 * config are held as JSV strings in the record. They are parsed on first read and cached in
 * private fields. Delete removes the record, its files and any deletable data sources, or only
 * sets MarkedForDeletion while tasks, entries or history still refer to the screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Utils;
using LiteDB;
using SkiaSharp;
using ServiceStack.Text;
using ServiceStack;

namespace Synotec.Mobile.Models {
    public class Screen : IDisplayable
    {
        /// <summary>
        /// Backing field for BaseConfigJsv, so that setting the JSV can also clear the parsed
        /// _baseConfig cache.
        /// </summary>
        private string _baseConfigJsv;

        /// <summary>
        /// Caches filled on the first read of DataSourceIds and MediaFiles, so each JSV string is
        /// parsed at most once per instance.
        /// </summary>
        protected List<Guid> _dataSourceIds;
        protected List<string> _mediaFiles;
        private ScreenConfig _baseConfig;

        [BsonId]
        public Guid Id { get; set; }
        public int ProviderId {get;set;}
        public Guid ScreenKey { get; set; }
        public ScreenType ScreenType { get; set; }
        public ScreenStatus Status { get; set; }
        public string Name { get; set; }
        public int VersionNo { get; set; }
        public string ExternalId { get; set; }
        public string SubHeading => string.Empty;
        public string Description { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Icon { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// Set by Delete when CanDelete refuses, and cleared again by FromDownload when the screen
        /// arrives from the server.
        /// </summary>
        public bool MarkedForDeletion { get; set; } //Only for client deletion
        public string DataSourceJsv { get; set; }
        public string MediaFileJsv { get; set; }
        /// <summary>
        /// The setter nulls _baseConfig so the next BaseConfig read parses the new JSV instead of
        /// returning the old object.
        /// </summary>
        public string BaseConfigJsv { 
            get => _baseConfigJsv;  
            set {
                _baseConfigJsv = value;
                _baseConfig = null;
            } 
        }
        public string AppTemplateName { get; set; }
        public bool IsEditable => true;
        public string ETag { get; set; }
        public string ScreenTitleTestTag { get; set; }

        [BsonIgnore]
        public bool HasPrintingTemplate => string.IsNullOrEmpty(AppTemplateName) == false;
        [BsonIgnore] 
        public string DataDirectory => Path.Combine(AppConfig.ScreensPath, Id.ToString());
        [BsonIgnore] 
        public List<Guid> DataSourceIds {
            get {
                // Returns null rather than an empty list when there is no JSV, so callers must
                // check for null; Delete does this with ?? [].
                if (string.IsNullOrEmpty(DataSourceJsv)) return null;
                _dataSourceIds ??= DataSourceJsv.FromJsv<List<Guid>>();
                return _dataSourceIds;
            }
        }
        
        [BsonIgnore]
        public List<string> MediaFiles {
            get {
                if (string.IsNullOrEmpty(MediaFileJsv)) return null;
                _mediaFiles ??= MediaFileJsv.FromJsv<List<string>>();
                return _mediaFiles;
            }
        }
        
        [BsonIgnore]
        public ScreenConfig BaseConfig { get {
            if (_baseConfig != null) return _baseConfig;
            // A null or empty JSV gives a default ScreenConfig, which is cached like a parsed one,
            // so this getter does not return null.
            return _baseConfig = _baseConfigJsv.HasValue() ? _baseConfigJsv.FromJsv<ScreenConfig>() : new ScreenConfig();
        } }
        
        [BsonIgnore] 
        public string ConfigJsvPath => GetFilePath("config.jsv");
            
        [BsonIgnore] 
        public string ElementsJsvPath => GetFilePath("elements.jsv");
            
        [BsonIgnore] 
        public string LayoutJsvPath => GetFilePath("layout.jsv");
        
        [BsonIgnore] 
        public AppView AppView => ScreenToViewMap[ScreenType];
        
        [BsonIgnore] 
        public bool HasFormulaParameter => ScreenType is ScreenType.Mapping or ScreenType.Listing;

        public static Dictionary<ScreenType, AppView> ScreenToViewMap = new() {
            {ScreenType.Form, AppView.Form},
            {ScreenType.Detail, AppView.Detail},
            {ScreenType.Listing, AppView.Listing},
            {ScreenType.IconBoard, AppView.IconBoard},
            {ScreenType.Mapping, AppView.Mapping}
        };

        public override string ToString() {
            return Name ?? string.Empty;
        }

        public Guid GetBindingSourceId()
        {
            // The first listed data source is the binding source; Guid.Empty means the screen has
            // none.
            if (DataSourceIds == null || DataSourceIds.Count == 0) return Guid.Empty;
            return DataSourceIds[0];
        }

        /// <summary>
        /// Combines the name with DataDirectory and checks that the resolved full path still lies
        /// under that directory, otherwise it throws ArgumentException. For example, "layout.jsv"
        /// passes, while "../other/x" or an absolute path resolves outside and throws. The root
        /// gets a trailing separator so that a sibling folder whose name starts with the same Id
        /// does not pass the prefix test. The Ordinal comparison makes the test case-sensitive.
        /// </summary>
        public string GetFilePath(string fileName) //Deterministic file path
        {
            var path = Path.Combine(DataDirectory, fileName);
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(DataDirectory)) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal))
                throw new ArgumentException("File name must refer to a file inside the screen directory.", nameof(fileName));
            return path;
        }
        
        public static T Get<T>(Guid id) where T : Screen, new()
        {
            return DbHelper.App.Execute(conn => conn.Get<T>(id));
        }
        public static T GetLatest<T>(Guid screenKey) where T : Screen, new()
        {
            // The list is sorted by VersionNo descending and materialised before flagged screens
            // are skipped. The result is the highest unflagged version, or null. For example, with
            // versions 3 (flagged) and 2, version 2 is returned.
            return DbHelper.App.Execute(conn => conn.Collection<T>().Find(p => p.ScreenKey == screenKey).OrderByDescending(p => p.VersionNo).ToList().Where(s=>!s.MarkedForDeletion).FirstOrDefault());
        }
        public static T Get<T>(string name, int version) where T : Screen, new()
        {
            // No ordering is applied and flagged screens are not excluded, so the first stored
            // match is returned.
            return DbHelper.App.Execute(conn => conn.Collection<T>().Find(p => p.Name == name && p.VersionNo == version).FirstOrDefault());
        }
         public static List<T> GetAll<T>(Guid screenKey) where T : Screen, new()
        {
            // Every version of the key is returned, including flagged ones, newest first.
            return DbHelper.App.Execute(conn => conn.Collection<T>().Find(p => p.ScreenKey == screenKey).OrderByDescending(p => p.VersionNo).ToList());
        }
        public static List<T> GetAll<T>(ScreenType? type = null, bool ignoreMarkForDeleted = false) where T : Screen, new()
        {
            // A null type returns screens of every type. Flagged screens are removed only when
            // ignoreMarkForDeleted is true.
            var result = DbHelper.App.Execute(conn =>
                type == null ? conn.Collection<T>().FindAll().OrderByDescending(p => p.VersionNo).ToList()
                    : conn.Collection<T>().Find(w => w.ScreenType == type.Value).OrderByDescending(p => p.VersionNo).ToList());
            if (ignoreMarkForDeleted)
            {
                return result.Where(s=>!s.MarkedForDeletion).ToList();
            }
            return result;
        }
        
        public static List<IconBoardDesignControl> GetAllAsIcons(Guid excludeId){
            var serverDefaultStartId = CommonConstants.SCREEN_DEFAULT_START;
            // Hidden screens, the excluded Id, the default start screen and flagged screens are
            // all left out.
            var screens = DbHelper.App.Execute(conn => conn.Collection<Screen>().Find(p => p.IsHidden==false && p.Id != excludeId && p.Id != serverDefaultStartId).ToList().Where(s=>!s.MarkedForDeletion).ToList());
            var result = new List<IconBoardDesignControl> { };
            if (screens == null) return result;
            // A non-empty ScreenIds list limits icons to the screens assigned to the user; an
            // empty list applies no limit.
            if (AppConfig.User.ScreenIds.Count > 0)
            {
                screens = screens.Where(s => AppConfig.User.ScreenIds.Contains(s.Id))
                    .ToList();
            }
            // Sorting by DisplayOrder, then Name, fixes the icon order and decides which version
            // is met first in the duplicate check below.
            screens = screens.OrderBy(s => s.DisplayOrder).ThenBy(s=>s.Name).ToList();
            foreach (var screen in screens)
            {
                // Only one icon per ScreenKey is added: the first screen in the sorted order wins,
                // and later versions with the same key are skipped.
                if (result.Exists(d=>d.IconBtn.Interaction.InteractScreen == screen.ScreenKey.ToString())) continue;
                
                //Do not display detail shortcut where screen has data binding
                if (screen.ScreenType == ScreenType.Detail && screen.DataSourceIds?.Exists(d=>d != Guid.Empty) == true) continue;
                    
                // The icon opens the screen by its ScreenKey string rather than its Id.
                result.Add(new IconBoardDesignControl {
                    Type = IconBoardControlType.iconItem, IconBtn = new ScreenDesignButton {
                        Icon = screen.Icon,
                        Title = new ScreenDesignTranslationText(screen.Name,true),
                        Style = new ScreenDesignFontStyle {Color = AppConfig.Styles.Color_TextDark},
                        Interaction = new ScreenDesignInteraction
                            {InteractionType = InteractionType.OpenScreen, InteractScreen = screen.ScreenKey.ToString()}
                    }
                });
            }
            return result;
        }
        
        public virtual void Create()
        {
            DbHelper.App.Execute(conn => conn.Insert(this));
        }

        public virtual void Update()
        {
            DbHelper.App.Execute(conn => conn.Update(this));
        }

        private bool CanDelete() {
            // Any task whose RelatedId is this screen's Id blocks deletion, whatever the
            // ScreenType.
            if (DbHelper.App.Execute(conn => conn.Collection<TaskActivity>().Find(t=>t.RelatedId==Id).Count()) > 0)
                return false; //Necessary because tasks can be transferred without the app template to mark the screen as in use
            // Apart from tasks, only form screens can be blocked, and only by their form entries
            // or history entries.
            if (ScreenType != ScreenType.Form) return true;
            var screenHasEntries = FormEntry.GetForForm(Id).Any();
            var screenHasHistory = HistoryEntry.GetForForm(Id).Any();
            return !screenHasEntries && !screenHasHistory;
        }

        /// <summary>
        /// When deletion is blocked, the screen is only flagged and saved, so the record and its
        /// files stay on the device.
        /// </summary>
        public virtual void Delete()
        {
            if (!CanDelete())
            {
                MarkedForDeletion = true;
                Update();
                return;
            }
            // The record goes first, then its form entries via Delete(true). Only the layout and
            // config files are removed here, each only if it exists.
            DbHelper.App.Execute(conn => conn.Delete(this));            
            FormEntry.GetForForm(Id).ForEach(e=>e.Delete(true));
            if (AppConfig.FileSystem.FileExists(LayoutJsvPath)) AppConfig.FileSystem.FileDelete(LayoutJsvPath);
            if (AppConfig.FileSystem.FileExists(ConfigJsvPath)) AppConfig.FileSystem.FileDelete(ConfigJsvPath);
            // A data source is deleted only if its own CanDelete agrees. For sources with a
            // connector, the hosted data source transfer is removed as well.
            foreach (var dataSourceId in DataSourceIds ?? [])
            {
                var dataSource = DataSource.Get(dataSourceId);
                if (dataSource != null && dataSource.CanDelete())
                {
                    dataSource.Delete();
                    if (dataSource.HasConnector())
                        Transfer.DeleteByTransferId(dataSource.Id, TransferType.HostedDS);
                }
            }
        }

        /// <summary>
        /// May be called again for a screen that is already stored, so an existing record is
        /// updated rather than inserted. The priority is used only for the data source transfers
        /// queued below.
        /// </summary>
        public static Screen FromDownload(ScreenData data, int priority)
        {
            var sameScreenExists = false;
            var screen = Get<Screen>(data.Id);
            if (screen == null)
                screen = new Screen();
            else sameScreenExists = true; //May be a chunk which updated the given screen
            // The old template name is read before it is overwritten, so its file can be removed
            // further down.
            var oldTemplateName = screen.AppTemplateName;
            screen.Id = data.Id;
            screen.ProviderId = data.ProviderId;
            screen.Name = data.Name ?? String.Empty;
            screen.ExternalId = data.ExternalId;
            screen.ScreenKey = data.ScreenKey;
            screen.ScreenType = data.ScreenType;
            screen.Status = data.Status;
            screen.LastUpdated = data.LastUpdated;
            screen.ETag = data.ETag;
            screen.VersionNo = data.VersionNo;
            screen.Icon = data.Icon;
            screen.DisplayOrder = data.DisplayOrder;
            screen.DataSourceJsv = data.DataSourceJsv;
            screen.MediaFileJsv = data.MediaFileJsv;
            // Assigning through the setter also clears the cached BaseConfig.
            screen.BaseConfigJsv = data.BaseConfigJsv;
            screen.AppTemplateName = data.AppTemplateName;
            screen.IsHidden = data.IsHidden;
            // A fresh download always clears the flag, so a screen flagged earlier becomes visible
            // again.
            screen.MarkedForDeletion = false;
            screen.ScreenTitleTestTag = data.ScreenTitleTestTag;
            if (sameScreenExists == false)
                screen.Create();
            else
                screen.Update();

            // The screen folder must exist before any of the files below are written.
            AppConfig.FileSystem.DirectoryCreate(screen.DataDirectory);
            
            // An empty field leaves any file already on disk unchanged. Layout and elements are
            // encrypted when AppConfig.UseEncryption is set.
            if (!string.IsNullOrEmpty(data.LayoutJsv))
                AppConfig.FileSystem.FileWriteText(screen.LayoutJsvPath, data.LayoutJsv, AppConfig.UseEncryption);

            //Configuration & data source config needs to be parsed at runtime since includes named bits for placeholders / tweak properties
            if (!string.IsNullOrEmpty(data.ConfigJsv))
                AppConfig.FileSystem.FileWriteText(screen.ConfigJsvPath, data.ConfigJsv, false);

            if (!string.IsNullOrEmpty(data.ElementsJsv))
                AppConfig.FileSystem.FileWriteText(screen.ElementsJsvPath, data.ElementsJsv, AppConfig.UseEncryption);
            
            // When a template name arrives, the file under the old name is deleted if present,
            // even when the name is unchanged, and a high-priority background download is queued.
            // For example, old "a" and new "a" means "a" is deleted and fetched again.
            if (!String.IsNullOrEmpty(data.AppTemplateName))
            {
                //Remove existing file if template changes ... 
                if (!string.IsNullOrEmpty(oldTemplateName) &&
                    AppConfig.FileSystem.FileExists(screen.GetFilePath(oldTemplateName)))
                    AppConfig.FileSystem.FileDelete(screen.GetFilePath(oldTemplateName));
                screen.ScheduleFileDownload(data.AppTemplateName, Transfer.PRIORITY_BG_HIGH);
            }

            // A transfer is queued only for data sources that are neither stored nor already
            // queued, so repeated calls do not create duplicate transfers.
            if (screen.DataSourceIds != null)
            {
                foreach (var dataSourceId in screen.DataSourceIds)
                {
                    var existingSource = DataSource.Get(dataSourceId);
                    if (existingSource == null)
                    {
                        var existingTransfer = Transfer.Get(dataSourceId, TransferType.DataSources);
                        if (existingTransfer == null)
                        {
                            var newTransfer = new Transfer
                            {
                                TransferType = TransferType.DataSources, TypeId = dataSourceId,
                                ProviderId = screen.ProviderId,
                                Priority = priority
                            };
                            newTransfer.Create();
                        }
                    }
                }
            }

            // Media files already on disk are skipped. Missing ones are queued at low background
            // priority.
            if (screen.MediaFiles != null)
                foreach (var file in screen.MediaFiles)
                {
                    if (!AppConfig.FileSystem.FileExists(screen.GetFilePath(file)))
                        screen.ScheduleFileDownload(file, Transfer.PRIORITY_BG_LOW);
                }
            return screen;
        }
        
        /// <summary>
        /// The target path goes through GetFilePath, so a name that escapes the screen folder
        /// throws before any Transfer is created. Each call creates a new Transfer without checking
        /// for an existing one.
        /// </summary>
        public void ScheduleFileDownload(string fileName, int priority) {
            var transfer = new Transfer
                {
                    TransferType = TransferType.ScreenFile, TypeId = Id, ProviderId = ProviderId,
                    FilePath = GetFilePath(fileName), Priority = priority
                };
            transfer.Create();
        }
    }

    public static class ScreenExtensions
    {
        /// <summary>
        /// Copies the stored fields into a new instance of the derived type and returns null for
        /// null input. BaseConfigJsv, AppTemplateName, MarkedForDeletion and ScreenTitleTestTag are
        /// not copied, so they keep their defaults.
        /// </summary>
        public static T To<T>(this Screen s) where T : Screen, new()
        {
            if (s == null) return null;
            var r = new T {
                Id = s.Id,
                ProviderId = s.ProviderId,
                ScreenKey = s.ScreenKey,
                ScreenType = s.ScreenType,
                Status = s.Status,
                Name = s.Name,
                VersionNo = s.VersionNo,
                ExternalId = s.ExternalId,
                Description = s.Description,
                LastUpdated = s.LastUpdated,
                Icon = s.Icon,
                DisplayOrder = s.DisplayOrder,
                IsHidden = s.IsHidden,
                DataSourceJsv = s.DataSourceJsv,
                MediaFileJsv = s.MediaFileJsv,
                ETag = s.ETag
            };
            return r;
        }
    }
}
