/*
 * Persists a queue of transfer jobs in the app's LiteDB store and hands them out for processing.
 * Creating a Transfer first removes matching older entries. Taking the next job marks it
 * InProgress, stamps its start time, saves it and removes duplicates of it. Status helpers move
 * whole groups between states, such as returning InProgress or Error jobs to Pending, and delete
 * helpers clear finished or selected jobs.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Utils;
using LiteDB;

namespace Synotec.Mobile.Models;

public class Transfer
{
    /// <summary>
    /// Higher numbers are served first; passing 10 as GetNextForProcessing's minPriority limits a
    /// run to realtime jobs.
    /// </summary>
    public const int PRIORITY_REALTIME = 10;
    public const int PRIORITY_BG_HIGH = 3;
    public const int PRIORITY_BG_NORMAL = 2;
    public const int PRIORITY_BG_LOW = 1;

    [BsonId]
    public int Id { get; set; }
    public TransferType TransferType { get; set; }
    public int ProviderId { get; set; }
    public Guid TypeId { get; set; }

    public int Attempts { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public DateTime TransferCreated { get; set; }
    public DateTime TransferStart { get; set; }
    public DateTime TransferEnd { get; set; }

    public int Priority { get; set; }
    public string? LastError { get; set; }

    public string? FilePath { get; set; }
    public string? Url { get; set; }
    public string? Details { get; set; }

    /// <summary>
    /// Loads all pending jobs at or above minPriority, then orders them in memory by priority
    /// descending, fewest attempts, then lowest Id. For example, pending jobs (priority 3, attempts
    /// 2), (3, 0) and (10, 5) yield the priority-10 job; without it, the 3/0 job wins. Returns null
    /// when none match.
    /// </summary>
    public static Transfer? GetNextForProcessing(int minPriority)
    {
        var transfer = DbHelper.App.Execute(conn =>
            conn.Collection<Transfer>().Find(t => t.TransferStatus == TransferStatus.Pending && t.Priority >= minPriority).ToList())
            .OrderByDescending(t => t.Priority).ThenBy(t => t.Attempts).ThenBy(t => t.Id).FirstOrDefault();
        transfer?.UpdateForProcessing();
        return transfer;
    }
    public static Transfer? GetNextForProcessing(TransferType type)
    {
        var transfer = DbHelper.App.Execute(conn =>
            conn.Collection<Transfer>().Find(t => t.TransferStatus == TransferStatus.Pending && t.TransferType == type).ToList())
            .OrderByDescending(t => t.Priority).ThenBy(t => t.Attempts).ThenBy(t => t.Id).FirstOrDefault();
        transfer?.UpdateForProcessing();
        return transfer;
    }
    /// <summary>
    /// Unlike GetNextForProcessing, this ignores status and ordering, taking the first stored job
    /// of the type and marking it InProgress.
    /// </summary>
    public static Transfer? GetFirstForProcessing(TransferType type)
    {
        var transfer = DbHelper.App.Execute(conn =>
            conn.Collection<Transfer>().Find(d => d.TransferType == type).FirstOrDefault());
        transfer?.UpdateForProcessing();
        
        return transfer;
    }

    /// <summary>
    /// Saves the new status before pruning duplicates, and passes forceUrlCheck true so only
    /// entries whose Url is null or equal to this one's are removed.
    /// </summary>
    private void UpdateForProcessing()
    {
        this.TransferStatus = TransferStatus.InProgress;
        this.TransferStart = Synotec.Common.CoreTime.UtcNow;
        this.Update();
        DeleteDuplicatesOf(this, true);
    }

    public static Transfer? Get(Guid typeId, TransferType type)
    {
        return DbHelper.App.Execute(conn =>
            conn.Collection<Transfer>().Find(d => d.TypeId == typeId && d.TransferType == type).FirstOrDefault());
    }
    public static List<Transfer> Get(TransferType type)
    {
        return DbHelper.App.Execute(conn =>
            conn.Collection<Transfer>().Find(d => d.TransferType == type).ToList());
    }

    /// <summary>
    /// Duplicates are pruned before the insert, so the new record replaces older matching ones; the
    /// creation time is UTC.
    /// </summary>
    public void Create()
    {
        DeleteDuplicatesOf(this, false);
        this.TransferCreated = Synotec.Common.CoreTime.UtcNow;
        DbHelper.App.Execute(conn => conn.Insert(this));
    }

    public void Update()
    {
        DbHelper.App.Execute(conn => conn.Update(this));
    }

    public void Delete()
    {
        DbHelper.App.Execute(conn => conn.Delete(this));
    }

    /// <summary>
    /// Changes every matching job inside one Execute call, with one Update per item.
    /// </summary>
    public static void UpdateStatus(TransferStatus from, TransferStatus to)
    {
        DbHelper.App.Execute(conn =>
        {
            var items = conn.Collection<Transfer>().Find(t => t.TransferStatus == from);
            foreach (var item in items)
            {
                item.TransferStatus = to;
                conn.Update(item);
            }
        });
    }
    public static void ResetInProgressToPending()
    {
        UpdateStatus(TransferStatus.InProgress, TransferStatus.Pending);
    }
    public static void ResetErrorsToPending()
    {
        UpdateStatus(TransferStatus.Error, TransferStatus.Pending);
    }
    public static void DeleteCompleted()
    {
        DbHelper.App.Execute(conn => conn.Delete<Transfer>(t => t.TransferStatus == TransferStatus.Complete));
    }

    /// <summary>
    /// A duplicate shares TransferType and TypeId, has a different Id, and has either a null
    /// FilePath or the same one. The Url test applies only when forced or when this job has a Url.
    /// With Url null and forceUrlCheck false, matches with any Url are deleted. With forceUrlCheck
    /// true, a null Url becomes empty, so only entries with a null or empty Url are deleted.
    /// Failures are logged and swallowed.
    /// </summary>
    public static void DeleteDuplicatesOf(Transfer transfer, bool forceUrlCheck)
    {
        var filePath = transfer.FilePath ?? string.Empty;
        var url = transfer.Url ?? string.Empty;

        try
        {
            DbHelper.App.Execute(conn =>
            {
                var duplicates = conn.Collection<Transfer>().Find(t =>
                       t.Id != transfer.Id
                    && t.TransferType == transfer.TransferType
                    && t.TypeId == transfer.TypeId).Where(t => t.FilePath == null || t.FilePath == filePath);
                if(forceUrlCheck || url.HasValue())
                {
                    duplicates = duplicates.Where(t => t.Url == null || t.Url == url);
                }

                foreach (var dup in duplicates)
                    conn.Delete(dup);
            });
        }
        catch (Exception e)
        {
            AppConfig.Logger.Error("DeleteDuplicatesOf", e);
        }
    }

    public static void DeleteHostedDS()
    {
        DbHelper.App.Execute(conn => conn.Delete<Transfer>(t => t.TransferType == TransferType.HostedDS));
    }

    /// <summary>
    /// With no type given, every job with this TypeId is deleted, whatever its type.
    /// </summary>
    public static void DeleteByTransferId(Guid typeId, TransferType? type = null)
    {
        if (type != null )
            DbHelper.App.Execute(conn => conn.Delete<Transfer>(t => t.TypeId == typeId && t.TransferType == type));
        else
            DbHelper.App.Execute(conn => conn.Delete<Transfer>(t => t.TypeId == typeId));
    }
}
