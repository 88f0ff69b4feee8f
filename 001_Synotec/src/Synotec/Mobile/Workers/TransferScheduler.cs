/*
 * Schedules background work by creating Transfer records, one per unit of work. Each method sets
 * the transfer type, the id of the related item, the provider and a priority, then calls Create;
 * TransferWorker is what later processes these records. Most methods read the provider from
 * AppConfig, and several return early when it is null. Some methods skip duplicates by checking
 * Transfer.Get first. The data source lookup helpers return stored data sources directly, but
 * queue downloads for missing ones and then throw so the caller can stop and retry later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using Synotec.Common;
using Synotec.Common.ServiceModel;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Java.Util;
using ServiceStack;
using ServiceStack.Text;
using TaskModel = Synotec.Mobile.Models.Task;

namespace Synotec.Mobile.Workers;

public static class TransferScheduler
{
    /// <summary>
    /// Queues one DataSources transfer with no TypeId, at background-high priority. Nothing is
    /// queued when no provider is configured.
    /// </summary>
    public static void AllDataSourceUpdates()
    {
        var provider = AppConfig.Provider;
        if (provider == null)
            return;

        var transfer = new Transfer
        {
            TransferType = TransferType.DataSources,
            ProviderId = provider.Id
        };
        transfer.Priority = Transfer.PRIORITY_BG_HIGH;
        transfer.Create();
    }

    /// <summary>
    /// Returns without queueing when the data source is already stored locally, or when a
    /// DataSources transfer for the same id is already pending. Repeated calls therefore leave at
    /// most one pending transfer per id. Unlike AllDataSourceUpdates, this reads
    /// AppConfig.Provider.Id without a null check.
    /// </summary>
    public static void DataSourceIfNotExists(Guid dsid, int priority)
    {
        //check if we already have the data source
        var ds = DataSource.Get(dsid);
        if (ds != null)
            return;
        
        if(Transfer.Get(dsid, TransferType.DataSources) == null)
        {
            var transfer = new Transfer
            {
                TransferType = TransferType.DataSources,
                TypeId = dsid,
                ProviderId = AppConfig.Provider.Id,
                Priority = priority
            };
            transfer.Create();
        }
    }

    public static void HostedDataSources(int priority, Guid? id = null, bool replaceAllRows = false)
    {
        var provider = AppConfig.Provider;
        if (provider == null)
            return;

        // Existing hosted transfers are deleted before the public-key check. When no key decrypts,
        // the method returns with no hosted transfers queued at all.
        Transfer.DeleteHostedDS();
        if(AppConfig.Provider.DecryptPublicKey() == null)
            return;

        // Keeps data sources that have a HostedGet connector and an external id. A supplied id
        // narrows the list to that one source. If GetAll returns null, the ?. makes the whole
        // chain null, and the check below returns.
        var dataSources = DataSource.GetAll()
            ?.Where(d => d.HasConnector() && d.ConnectorType == DataSourceConnectorType.HostedGet &&
                         d.ExternalId.HasValue())
            .Where(d => !id.HasValue || (d.Id == id.Value)).ToList();

        if(dataSources == null || dataSources.Count == 0)
            return;

        foreach (var ds in dataSources)
        {
            HostedGetConfig hgConfig = null;
            // Each data source has its own try block. A bad config or URL is logged, and the loop
            // moves on to the next source.
            try
            {
                //create a transfer
                hgConfig = HostedGetConfig.Get(ds.ConnectorConfig);
                if (string.IsNullOrEmpty(hgConfig.TargetUrl))
                    continue;

                var uriBuilder = new UriBuilder(hgConfig.TargetUrl);
                var query = System.Web.HttpUtility.ParseQueryString(uriBuilder.Query);
                // Only the first 19 characters are parsed, which is the length of the
                // yyyy-MM-ddTHH:mm:ss pattern, so trailing fractions or a zone suffix do not make
                // parsing fail. The parsed value is not used; only whether parsing succeeded
                // matters.
                var parsedConnectorLastUpdated = ds.ConnectorLastUpdated.HasValue() && DateTime.TryParseExact(
                    ds.ConnectorLastUpdated.SubstringSafe(0, 19), 
                    "yyyy-MM-ddTHH:mm:ss", 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, 
                    out var tmp);

                // Set replaces any ids value already present in the target URL's query instead of
                // adding a second one.
                query.Set("ids", ds.ExternalId);

                // Outcomes: with a parseable ConnectorLastUpdated and replaceAllRows false,
                // lastupdated and lastupdateds both carry the stored string. With replaceAllRows
                // true, both are sent empty. With an unparseable value and replaceAllRows false,
                // lastupdated gets the fixed fallback string and lastupdateds is empty.
                var isLastUpdatedQuery = parsedConnectorLastUpdated && !replaceAllRows;
                var isLastUpdatedsQuery = parsedConnectorLastUpdated && !replaceAllRows;
                var lastUpdatedQuerys = replaceAllRows ? string.Empty : "2013-01-01T00:00:00";

                query.Set("lastupdated", isLastUpdatedQuery ? ds.ConnectorLastUpdated : lastUpdatedQuerys);
                query.Set("lastupdateds", isLastUpdatedsQuery ? ds.ConnectorLastUpdated : string.Empty);
                // The subject parameter is added only when the current user has a subject
                // identifier claim.
                if (AppConfig.User.SubjectIdentifierClaim.HasValue())
                    query.Set("subject", AppConfig.User.SubjectIdentifierClaim);

                // ToString turns the edited collection back into query-string form, so the stored
                // Url holds the original target plus the parameters set above.
                uriBuilder.Query = query.ToString();
                var transfer = new Transfer()
                {
                    TypeId = ds.Id,
                    TransferType = TransferType.HostedDS,
                    ProviderId = provider.Id,
                    Priority = priority,
                    Url = uriBuilder.Uri.ToString()
                };

                transfer.Create();
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error($"Could not schedule hosted get: {ds?.ConnectorLastUpdated} {hgConfig?.TargetUrl} ", ex);
            }
        }
    }

    /// <summary>
    /// Same as AllDataSourceUpdates, except the caller chooses the priority.
    /// </summary>
    public static void UserContentSearch(int priority)
    {
        var provider = AppConfig.Provider;
        if (provider == null)
            return;

        var transfer = new Transfer
        {
            TransferType = TransferType.UserContentSearch,
            ProviderId = provider.Id
        };
        transfer.Priority = priority;
        transfer.Create();
    }

    /// <summary>
    /// Same shape as UserContentSearch, but with the UserTaskSearch type.
    /// </summary>
    public static void UserTaskSearch(int priority)
    {
        var provider = AppConfig.Provider;
        if (provider == null)
            return;

        var transfer = new Transfer()
        {
            TransferType = TransferType.UserTaskSearch,
            ProviderId = provider.Id
        };
        transfer.Priority = priority;
        transfer.Create();
    }

    /// <summary>
    /// Returns without queueing when a FormEntry transfer already exists for this entry, so an
    /// entry is queued for upload at most once. New uploads get realtime priority.
    /// </summary>
    public static void EntryUpload(FormEntry entry)
    {
        if (Transfer.Get(entry.Id, TransferType.FormEntry) != null)
            return;

        var transfer = new Transfer
        {
            TransferType = TransferType.FormEntry,
            TypeId = entry.Id,
            ProviderId = entry.ProviderId,
            Priority = Transfer.PRIORITY_REALTIME
        };
        transfer.Create();
        
        // This extra log line is written only for one provider and application label. Any
        // exception in it is swallowed, so the transfer already created above is never affected.
        try
        {
            if (AppConfig.Provider?.MasterId.In(8) == true || AppConfig.Provider?.Id.In(8) == true)
            {
                if (AppConfig.ApplicationLabel.FastEqualsIgnoreCase("MELVILIA"))
                {
                    AppConfig.Logger.Error($"EntryUpload - Transfer Created: {transfer?.Id}, Entry ID: {entry?.Id}", location: "EntryUpload");
                }
            }
        }
        catch
        {
            //ignore
        }
    }
    
    /// <summary>
    /// The filter names are stored as JSON in Details only when the list has values. A null or
    /// empty filter leaves Details null.
    /// </summary>
    public static void InitEntryFileUploads(Guid entryId, int providerId, int priority, List<string> filterFileNames = null)
    {
        new Transfer()
        {
            TransferType = TransferType.InitEntryFileUploads,
            TypeId = entryId,
            ProviderId = providerId,
            Details = filterFileNames.HasValues() ? JsonSerializer.SerializeToString(filterFileNames) : null,
            Priority = priority
        }.Create();
    }
    
    /// <summary>
    /// Creates one FormEntryFileUp transfer per name, with the path built from dataDirectory. There
    /// is no duplicate check, so calling this twice queues each file twice. Unlike EntryFileUpload,
    /// these transfers carry no file info in Details.
    /// </summary>
    public static void EntryFileUploadBackCompat(List<string> fileNames, Guid entryId, int providerId, string dataDirectory, int priority)
    {
        if (fileNames == null || fileNames.Count == 0)
            return;

        foreach (var fileName in fileNames)
        {
            new Transfer()
            {
                TransferType = TransferType.FormEntryFileUp,
                TypeId = entryId,
                ProviderId = providerId,
                FilePath = System.IO.Path.Combine(dataDirectory, fileName),
                Priority = priority
            }.Create();

        }
    }
    
    /// <summary>
    /// The file list comes from the entry's stored upload infos and, when a filter is given, is
    /// narrowed by case-insensitive name match. For example, filter ["a.jpg"] with infos A.JPG and
    /// b.png gives one transfer, for A.JPG. Each transfer stores its serialized file info in
    /// Details.
    /// </summary>
    public static void EntryFileUpload(Guid entryId, int providerId, int priority, List<string> filterFileNames = null)
    {
        var fileNames = FormEntry.GetUploadFileInfos(entryId, providerId); 
        if (filterFileNames.HasValues())
            fileNames = fileNames.Where(i => filterFileNames.Any(f => f.FastEqualsIgnoreCase(i.FileName))).ToList(); 
        
        var dataDirectory = FormEntry.GetDataDirectory(entryId);
        foreach (var fileInfo in fileNames)
        {
            new Transfer()
            {
                TransferType = TransferType.FormEntryFileUp,
                TypeId = entryId,
                ProviderId = providerId,
                FilePath = System.IO.Path.Combine(dataDirectory, fileInfo.FileName),
                Details = JsonSerializer.SerializeToString(fileInfo),
                Priority = priority
            }.Create();

        }
    }

    /// <summary>
    /// The attempts argument lets a caller carry over an existing retry count instead of starting
    /// from zero.
    /// </summary>
    public static void FileDownload(string filePath, Guid relatedId, TransferType type, int priority = Transfer.PRIORITY_BG_HIGH, int attempts = 0)
    {
        new Transfer()
        {
            TransferType = type,
            TypeId = relatedId,
            ProviderId = AppConfig.Provider.Id,
            FilePath = filePath,
            Priority = priority,
            Attempts = attempts
        }.Create();
    }

    /// <summary>
    /// Keyed by the task's id and the task's own provider rather than AppConfig.Provider.
    /// </summary>
    public static void TaskUpdate(TaskModel task)
    {
        new Transfer()
        {
            TransferType = TransferType.TaskUpdate,
            TypeId = task.Id,
            ProviderId = task.ProviderId,
            Priority = Transfer.PRIORITY_BG_HIGH
        }.Create();
    }

    /// <summary>
    /// Returns a value only when the id is already stored; otherwise the plural method throws
    /// before returning. The lookup key is the Guid's string form. The as-cast yields null when the
    /// stored object is not a DataSource.
    /// </summary>
    public static DataSource CheckAndDownloadDataSource(Guid datasourceId)
    {
        return CheckAndDownloadDataSources(new List<Guid> { datasourceId })[datasourceId.ToString()] as DataSource;
    }

    /// <summary>
    /// When every id is stored locally, returns them keyed by Guid string. Duplicate ids that are
    /// found locally make Dictionary.Add throw an ArgumentException.
    /// </summary>
    public static Dictionary<string, IDataSource> CheckAndDownloadDataSources(List<Guid> datasourceIds)
    {
        var dataSourceIds = new Dictionary<string, IDataSource>();
        //check which ones need to be downloaded
        var dataSourcesToDownload = new List<Guid>();
        foreach (var datasourceId in datasourceIds)
        {
            var ds = DataSource.Get(datasourceId);
            //mark as needing download
            if (ds == null)
            {
                dataSourcesToDownload.Add(datasourceId);
                continue;
            }
            
            dataSourceIds.Add(datasourceId.ToString(), ds);
        }

        //Nothing to do...
        if (dataSourcesToDownload.Count == 0)
            return dataSourceIds;

        // Each missing id gets a background-high DataSources transfer. The worker is started only
        // when it is not already running and a presenter is showing. The method then throws
        // MissingMemberException even though some data sources were found, so the caller never
        // receives a partial result.
        foreach (var datasourceId in dataSourcesToDownload)
        {
            new Transfer
            {
                TransferType = TransferType.DataSources,
                TypeId = datasourceId,
                ProviderId = AppConfig.Provider.Id,
                Priority = Transfer.PRIORITY_BG_HIGH
            }.Create();
        }

        //Only start if already have downloaded something previously. The rest will shortly after
        if (TransferWorker.IsRunning == false && AppConfig.Navigation.CurrentPresenter != null)
            TransferWorker.Start(null, Transfer.PRIORITY_BG_HIGH, false);
        
        //user can request to continue and see the data later
        throw new MissingMemberException(AppStrings.Current.MissingDataSourceMessage);
    }    
}
