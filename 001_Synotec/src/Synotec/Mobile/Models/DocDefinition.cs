/*
 * Stores downloadable document definitions in the app LiteDB database and manages their local
 * files. FromDownload upserts a record from server data and, unless the document is on demand,
 * queues a file Transfer. DocFilePath maps the stored file name into the documents folder and
 * refuses names that resolve outside it. Lookups fetch by id, by the newest version for a DocKey
 * or external id, or as home-screen icons with one per DocKey. Delete removes the record, its file
 * and its transfers, while CanDelete refuses documents the server lists or that a TaskActivity
 * still points at.
 */
using LiteDB;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.Models
{
  public class DocDefinition : IDisplayable
  {
    [BsonId]
    public Guid Id { get; set; }
    public Guid DocKey { get; set; }
    public string ExternalId { get; set; }
    public int ProviderId { get; set; }

    public string Name { get; set; }
    public int VersionNo { get; set; }
    public string Description { get; set; }
    public DateTime LastUpdated { get; set; }
    public double ReadWithin { get; set; }
    public string Icon { get; set; }
    public string SubHeading => string.Empty;
    public int DisplayOrder { get; set; }

		// display properties
		public string FileName { get; set; }
    public bool IsFileDownloaded { get; set; }
		public Guid RelatedFormId { get; set; }
    public bool LogUserHasRead { get; set; }
    public bool IsHidden { get; set; }
		public string ETag { get; set; }


    public override string ToString() => Name;

		/// <summary>
		/// Not stored; it is recomputed on each read. It throws when FileName leads outside the
		/// documents folder, and also when FileName is null, since Path.Combine rejects null.
		/// </summary>
		[BsonIgnore]
		public string DocFilePath => ResolveDocFilePath(this.FileName);

    /// <summary>
    /// Both sides are made absolute before comparing. With base /data/docs, "../x.pdf" resolves to
    /// /data/x.pdf, which neither equals /data/docs nor starts with /data/docs/, so it throws. A
    /// rooted file name replaces the base in Path.Combine and is caught the same way. On success
    /// the unnormalised combined path is returned.
    /// </summary>
    private static string ResolveDocFilePath(string fileName)
    {
      var basePath = AppConfig.DocsPath;
      var combined = Path.Combine(basePath, fileName);
      // An empty base falls back to the working directory, and trailing separators are trimmed so
      // the prefix test below adds exactly one.
      var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      var fullPath = Path.GetFullPath(combined);
      // Ordinal comparison is case-sensitive. The added separator stops a sibling folder such as
      // /data/docs2 from passing the prefix test.
      if (!fullPath.Equals(baseFull, StringComparison.Ordinal) &&
          !fullPath.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        throw new InvalidOperationException("Document file name resolves outside the documents folder.");
      return combined;
    }

    public static DocDefinition Get(Guid docGuid)
    {
      return DbHelper.App.Execute((conn) => conn.Get<DocDefinition>(docGuid));
    }

    /// <summary>
    /// Returns the record with the highest VersionNo among those sharing the key, or null if none
    /// exist.
    /// </summary>
    public static DocDefinition GetLatest(Guid docKey)
    {
      return DbHelper.App.Execute((conn) =>
      {
        var docs = conn.Collection<DocDefinition>().Find(p => p.DocKey == docKey);
        return docs.OrderByDescending(p => p.VersionNo).FirstOrDefault();
      });
    }

		public static DocDefinition GetLatest(string externalId)
		{
      // Blank ids return null without touching the database.
      if (string.IsNullOrWhiteSpace(externalId))
        return null;

			return DbHelper.App.Execute((conn) =>
			{
				var docs = conn.Collection<DocDefinition>().Find(p => p.ExternalId == externalId);
				return docs.OrderByDescending(p => p.VersionNo).FirstOrDefault();
			});
		}

		/// <summary>
		/// Ordered by VersionNo, highest first, across all keys.
		/// </summary>
		public static List<DocDefinition> GetAll() 
    {
      return DbHelper.App.Execute((conn) =>
      {
        var docs = conn.Collection<DocDefinition>().FindAll();
        return docs.OrderByDescending(p => p.VersionNo);
      }).ToList();
    }

    public static List<IconBoardDesignControl> GetAllAsIcons()
		{
			var icons = new List<IconBoardDesignControl>();
			var docs = DbHelper.App.Execute<List<DocDefinition>>((conn) => conn.Collection<DocDefinition>().Find(p => p.IsHidden == false).ToList());
			// A null result yields an empty icon list.
			if (docs == null)
				return icons;

			// filter down as requested
			if (AppConfig.User.DocIds.Count > 0)
				docs = docs.Where(d => AppConfig.User.DocIds.Contains(d.Id)).ToList();

			// Users with a non-empty DocIds list only see those ids. Sorting happens before
			// de-duplication, so for each DocKey the record earliest by DisplayOrder then Name
			// supplies the icon.
			docs = docs.OrderBy(d => d.DisplayOrder).ThenBy(d => d.Name).ToList();

			foreach (var doc in docs)
      {
        if (icons.Exists(d => d.IconBtn.Interaction.InteractScreen == doc.DocKey.ToString()))
          continue; // already added this key as latest preferred
        // The button opens the document through its DocKey string rather than its Id.
        icons.Add(new IconBoardDesignControl()
        {
          IconBtn = new ScreenDesignButton()
          {
            Icon = doc.Icon,
            Title = new ScreenDesignTranslationText(doc.Name, true),
            Style = new ScreenDesignFontStyle()
            {
              Color = AppConfig.Styles.Color_TextDark
            },
            Interaction = new ScreenDesignInteraction()
            {
              InteractionType = InteractionType.OpenDoc,
              InteractScreen = doc.DocKey.ToString()
            }
          },
          Type = IconBoardControlType.iconItem
        });
      }
      return icons;
    }

		public void Create()
		{
			DbHelper.App.Execute((conn) => conn.Insert(this));
		}

		public void Update()
		{
			DbHelper.App.Execute((conn) => conn.Update(this));
		}

    public bool CanDelete(List<Guid> serverDocIds)
    {
      // A null list skips this check.
      if (serverDocIds != null && serverDocIds.Contains(Id))
        return false; // guard anyway, never remove those owned by the server

      // Any TaskActivity whose RelatedId equals this DocKey blocks deletion.
      if (DbHelper.App.Execute((conn) => conn.Collection<TaskActivity>().Find(t => t.RelatedId == DocKey).Count()) > 0)
        return false;

      return true;
    }

    public void Delete()
    {
			DbHelper.App.Execute((conn) => conn.Delete(this));
      // FileName is checked first so DocFilePath is never evaluated for a null name.
      if (FileName != null && AppConfig.FileSystem.FileExists(DocFilePath))
        AppConfig.FileSystem.FileDelete(DocFilePath);
      Transfer.DeleteByTransferId(this.Id, null);
    }

		public static DocDefinition FromDownload(DocDefinitionData data, int filePriority)
		{
			var forceDownload = false;
			// An unknown id leads to a new record being created; a known one is updated in place.
			var doc = Get(data.Id);
			if (doc == null)
			{
				doc = new DocDefinition();
				forceDownload = true;
			}

			// IsFileDownloaded is not copied from the server data, so an existing record keeps its
			// local download flag.
			doc.Id = data.Id;
			doc.ProviderId = data.ProviderId;
			doc.Name = data.Name;
			doc.DocKey = data.DocKey;
			doc.ExternalId = data.ExternalId;
			doc.Description = data.Description;
			doc.LastUpdated = data.LastUpdated;
			doc.VersionNo = data.VersionNo;
			doc.ReadWithin = data.ReadWithin;
			doc.LogUserHasRead = data.LogUserHasRead;
			doc.Icon = data.Icon;
			doc.DisplayOrder = data.DisplayOrder;
			doc.IsHidden = data.IsHidden;
			doc.RelatedFormId = data.RelatedFormId;
			doc.FileName = data.FileName;
			doc.ETag = data.ETag;

			if (forceDownload)
				doc.Create();
			else
				doc.Update();

			// DownloadOnDemand documents are not queued here. Other documents are queued when new
			// or not yet downloaded, and only after the record has been saved.
			if (!data.DownloadOnDemand) 
				if (forceDownload || !doc.IsFileDownloaded)
					doc.ScheduleFileDownload(filePriority);

			return doc;
		}

		/// <summary>
		/// Creates a DocFile Transfer keyed by this document's Id. FilePath comes from DocFilePath,
		/// so a name outside the documents folder throws before the transfer is created.
		/// </summary>
		public void ScheduleFileDownload(int priority = Transfer.PRIORITY_BG_LOW)
		{
			var docFileTransfer = new Transfer
			{
				TransferType = TransferType.DocFile,
				TypeId = this.Id,
				ProviderId = this.ProviderId,
				FilePath = DocFilePath,
				Priority = priority
			};
			docFileTransfer.Create();
		}
	}
}
