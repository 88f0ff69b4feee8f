/*
 * Tests the transfer queue that TransferWorker drains. Queue writes Transfer rows straight into
 * the app's database, and Stored reads them back by TypeId and type, returning null once the
 * worker has deleted one. Idle runs first, so no sync run is taking transfers while a test
 * arranges its rows. Each test deletes what it queued in a finally block.
 */
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Models;
using Synotec.Mobile.Workers;
using Task = Synotec.Mobile.Models.Task;

namespace Synotec.Tests;

/// <summary>
/// The transfer queue in the running app's database: which transfer runs next, and what
/// the worker keeps, retries or drops when one fails.
/// </summary>
[Collection("App")]
public class TransferQueueTests
{
    /// <summary>
    /// The list key used by the queued list transfers.
    /// </summary>
    private static readonly Guid SitesList = Guid.Parse("7e1c0d00-0000-4000-8000-000000000001");

    /// <summary>The signed-in app with the worker idle.</summary>
    private static void Idle()
    {
        RunningApp.SignedInAtStart();
        RunningApp.PumpUntil(() => !TransferWorker.IsRunning, 30000);
    }

    private static Transfer Queue(TransferType type, int priority, Guid typeId, string url = null, int attempts = 0, TransferStatus status = TransferStatus.Pending)
    {
        // The transfer belongs to the provider currently signed in, and it starts Pending unless
        // another status is given.
        var transfer = new Transfer { TransferType = type, Priority = priority, TypeId = typeId, ProviderId = AppConfig.Provider.Id, Url = url, Attempts = attempts, TransferStatus = status };
        transfer.Create();
        return transfer;
    }

    private static Transfer Stored(Transfer transfer) => Transfer.Get(transfer.TypeId, transfer.TransferType);

    /// <summary>One full silent run of the worker over the queue, waited for.</summary>
    private static void RunWorker()
    {
        // One worker start, then a wait of up to 30 seconds until it is idle again.
        TransferWorker.Start(null, 0, true);
        RunningApp.PumpUntil(() => !TransferWorker.IsRunning, 30000);
    }

    [Fact]
    public void TheHighestPriorityRunsFirstThenTheFewestAttemptsThenTheOldest()
    {
        Idle();
        var low = Queue(TransferType.DataSources, 1, Guid.NewGuid());
        var retried = Queue(TransferType.DataSources, 3, Guid.NewGuid(), attempts: 2);
        // Created after retried, with the same priority and fewer attempts.
        var first = Queue(TransferType.DataSources, 3, Guid.NewGuid());
        var second = Queue(TransferType.DataSources, 3, Guid.NewGuid());
        // Priority 10 would come first, but its Error status keeps it out of every pick.
        var failed = Queue(TransferType.DataSources, 10, Guid.NewGuid(), status: TransferStatus.Error);
        try
        {
            // Among pending transfers at priority 2 or above, priority 3 wins. Between first and
            // second, with no attempts, the older comes first. retried follows because it has two
            // attempts.
            Assert.Equal(first.Id, Transfer.GetNextForProcessing(2)?.Id);
            Assert.Equal(second.Id, Transfer.GetNextForProcessing(2)?.Id);
            Assert.Equal(retried.Id, Transfer.GetNextForProcessing(2)?.Id);
            // below the asked priority, or not pending: not taken
            Assert.Null(Transfer.GetNextForProcessing(2));
            // The overload that takes a transfer type picks up low, whose priority 1 was too low
            // for the calls above.
            Assert.Equal(low.Id, Transfer.GetNextForProcessing(TransferType.DataSources)?.Id);
            // A transfer that has been picked is stored as InProgress, which is why the calls
            // above never return the same transfer twice.
            Assert.Equal(TransferStatus.InProgress, Stored(first).TransferStatus);
        }
        finally
        {
            foreach (var t in new[] { low, retried, first, second, failed })
                t.Delete();
        }
    }

    [Fact]
    public void AFailedSearchIsDroppedAListAfterSixTriesAndATaskUpdateIsKept()
    {
        Idle();
        // an address where the server answers every call with an error
        var broken = RunningApp.ApiUrl + "missing/";
        var search = Queue(TransferType.UserContentSearch, 10, Guid.NewGuid(), broken);
        var list = Queue(TransferType.DataSources, 3, SitesList, broken);
        var update = Queue(TransferType.TaskUpdate, 3, Task.GetTasks(false).First().Id, broken);
        try
        {
            RunWorker();
            // The search transfer is removed after its first failure. The other two stay as Error
            // with one attempt.
            Assert.Null(Stored(search));
            Assert.Equal((TransferStatus.Error, 1), (Stored(list).TransferStatus, Stored(list).Attempts));
            Assert.Equal((TransferStatus.Error, 1), (Stored(update).TransferStatus, Stored(update).Attempts));

            // Four more runs, 2 to 5, bring the list transfer to five attempts.
            for (var run = 2; run <= 5; run++)
                RunWorker();
            Assert.Equal(5, Stored(list).Attempts);

            RunWorker();
            // The sixth failure removes the list transfer, while the task update is kept with six
            // attempts. LastError names the task update address.
            Assert.Null(Stored(list));
            Assert.Equal(6, Stored(update).Attempts);
            Assert.Contains("missing/taskupdate", Stored(update).LastError);
        }
        finally
        {
            Stored(update)?.Delete();
            Stored(list)?.Delete();
        }
    }

    [Fact]
    public void ALostConnectionKeepsTheTransferAndStopsTheRun()
    {
        Idle();
        // nothing listens on port 1
        var failing = Queue(TransferType.DataSources, 3, SitesList, "http://127.0.0.1:1/api/mobile/v2/");
        var next = Queue(TransferType.DataSources, 2, Guid.NewGuid(), RunningApp.ApiUrl);
        try
        {
            RunWorker();
            Assert.True(TransferWorker.TransfersFailed);
            Assert.Equal((TransferStatus.Error, 1), (Stored(failing).TransferStatus, Stored(failing).Attempts));
            // The failing transfer runs first because of its higher priority. After the connection
            // failure the run stops before the priority 2 transfer, which stays Pending with no
            // attempts.
            Assert.Equal((TransferStatus.Pending, 0), (Stored(next).TransferStatus, Stored(next).Attempts));
        }
        finally
        {
            Stored(failing)?.Delete();
            Stored(next)?.Delete();
        }
    }
}
