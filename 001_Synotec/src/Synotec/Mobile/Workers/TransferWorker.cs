#pragma warning disable CS4014

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Utils;
using LegacyServiceStack.NotForNewDevelopment.HttpUtils;
using ServiceStack;
using ServiceStack.Text;
using Task = Synotec.Mobile.Models.Task;

namespace Synotec.Mobile.Workers {
  public static class TransferWorker {
    #region Private Members

    // Provides a object to lock for the Callback type methods.
    private static object CompleteCallbackLock = new object();
    /// <summary>
    /// Holds at most one pending callback; HandleCompleteCallback invokes the previous one before
    /// storing a new one, and a forced Complete drops it without calling it.
    /// </summary>
    private static Action _completedCallback = null;
    /// <summary>
    /// Number of tasks started after the priority pass; each loops on the same queue, so up to
    /// three transfers run at once.
    /// </summary>
    private const int MAX_PARALLEL = 3;
    /// <summary>
    /// Upper bound on characters kept in Transfer.LastError; a 25,000-character log string is cut
    /// to its first 10,000.
    /// </summary>
    private const int MAX_ERROR_LENGTH = 10000;
    /// <summary>
    /// Set by each Start and read by the parallel tasks when they ask for the next transfer, so
    /// transfers below it stay queued for a later run.
    /// </summary>
    private static int _minPriority = 0;
    /// <summary>
    /// Counts tasks that ProcessUserTaskSearchResponse stored as new during this run; Start resets
    /// it and Complete shows it only when there is no failure and no user notice.
    /// </summary>
    private static int _newTaskCount = 0;
    /// <summary>
    /// Overwritten by every user content response in the run; Complete shows it, with
    /// _userNoticeUrl, ahead of the new-task count.
    /// </summary>
    private static string _userNotice = null;
    private static string _userNoticeUrl = null;
    /// <summary>
    /// Drained in this list order before the parallel phase, each type until GetNextForProcessing
    /// returns null, so form entry uploads run before the searches, task updates and data source
    /// refreshes.
    /// </summary>
    private static readonly List<TransferType> PriorityTypes = new List<TransferType> {
      TransferType.FormEntry, TransferType.UserContentSearch, TransferType.TaskUpdate,
      TransferType.UserTaskSearch, TransferType.DataSources
    };

    #endregion

    #region Public Members

    public static string ErrorMessage { get; set; }

    /// <summary>
    /// Created on the worker thread for each run; Complete cancels it and sets it to null, which
    /// stops the loops at their next ThrowIfCancellationRequested check.
    /// </summary>
    private static CancellationTokenSource CancelSource { get; set; }

    /// <summary>
    /// Set true by Start before the thread is queued and set false only in Complete's finally;
    /// while true, Start and CheckForUpdates (without forceCheck) do not begin another run.
    /// </summary>
    public static bool IsRunning { get; private set; }

    /// <summary>
    /// Reset by each Start and set by HandleTransferError for any failed transfer; Complete only
    /// logs it.
    /// </summary>
    public static bool TransfersFailed { get; private set; }

    /// <summary>
    /// When true, Complete shows no notification and does not reload the current screen.
    /// </summary>
    public static bool IsSilent { get; set; }

    /// <summary>
    /// Makes Start hand over the callback and return without running; Stop also acts when this is
    /// set even if no run is active.
    /// </summary>
    public static bool IsDisabled { get; set; }

    /// <summary>
    /// Should be called when the app resumes/re-activated.  This performs a full check for updates and
    /// if no pending downloads initiates a TransferWorker to process background transfers.
    /// </summary>
    /// <param name="callback">
    /// An optional callback that's invoked when the specific updates have completed, but before any background
    /// transfers necessary to get data changes to the user are initiated.
    /// </param>
    public static void CheckForUpdates(Action callback = null, bool forceCheck = false, bool isSilent = false) {
      // A user with a UserIdSecure value gets no sync here: the callback is still handed over and
      // the method returns before any service or transfer is touched.
      if (AppConfig.User != null && AppConfig.User.UserIdSecure.HasValue()) {
        if (callback != null) {
          HandleCompleteCallback(callback);
        }
        return;
      }
      // The upload and download services are started on every call that gets past the user check,
      // even while a run is in progress.
      AppConfig.UploadService.Run();
      AppConfig.DownloadService.Run();
      // Without forceCheck an active run is left alone and nothing new is scheduled.
      if (IsRunning && !forceCheck) {
        if (callback != null) {
          HandleCompleteCallback(callback);
        }
        return;
      }
      try {
        // DeviceEvents are never high priority - don't need to do these if the transfer worker is running.
        WebServiceCaller.SendEventLogs();

        // Top priority is the user content search that ensures screens and docs are up to date.
        TransferScheduler.UserTaskSearch(Transfer.PRIORITY_REALTIME);
        TransferScheduler.UserContentSearch(Transfer.PRIORITY_REALTIME);
        TransferScheduler.AllDataSourceUpdates();
        // Only entries whose NeedsTransfer flag is still set are queued; UploadEntry clears that
        // flag after a successful post.
        foreach (FormEntry f in FormEntry.GetEntries(true).Where(entry => entry.NeedsTransfer)) {
          TransferScheduler.EntryUpload(f);
        }
        if (!isSilent) {
          AppConfig.DeviceInfo.ShowNotification(AppStrings.Current.AppName, AppStrings.Current.Synchronising);
        }

        // With forceCheck and an active run, the transfers just scheduled are left for the running
        // worker and no second run starts; the single & evaluates both operands but gives the same
        // result as && here.
        if (IsRunning & forceCheck) {
          if (callback != null) {
            HandleCompleteCallback(callback);
          }
          return;
        }

        // minPriority 0 lets the parallel phase take transfers of every priority.
        Start(callback, 0, isSilent);
      } catch (Exception ex) {
        // Errors while scheduling are logged and swallowed, and no run is started on this call.
        AppConfig.Logger.Error("TransferWorker.CheckForUpdates", ex);
      }
    }

    /// <summary>
    /// Starts the transfer worker without a callback, UI will be updated silently.
    /// </summary>
    public static void StartSilent() {
      // Same as Start(null, 0, true): every priority, and no notification or reload at the end
      // unless a recorder forces it.
      Start(null, 0, true);
    }

    /// <summary>
    /// Starts the transfer worker processing transfers of every priority, with no callback.
    /// </summary>
    public static void Start() {
      Start(null, 0);
    }

    /// <summary>
    /// Starts the transfer worker processing transfers.  If already running it does nothing, and calls the callback
    /// after the optional parameter - because the caller wanted it called when the worker was complete, which is true.
    /// </summary>
    /// <param name="callBack">Called when the transfer worker ends.</param>
    /// <param name="minPriority">Anything less will be ignored when deciding on transfers to run.</param>
    /// <param name="isSilent">If not running in an interactive UI thread.</param>
    public static void Start(Action callBack, int minPriority, bool isSilent = false) {
      // When a recorder is configured, silent mode is always overridden, so the run ends with a
      // notification and a screen reload.
      if (AppConfig.Recorder != null) {
        isSilent = false;
      }
      // A running or disabled worker only takes the callback: HandleCompleteCallback first invokes
      // any callback already pending, then stores this one until the next hand-over or Complete.
      if (IsRunning || IsDisabled) {
        if (callBack != null) {
          HandleCompleteCallback(callBack);
        }
        return;
      }
      IsSilent = isSilent;

      // Per-run state is reset before the thread starts, so a previous run's notice or task count
      // never reaches this run's notification.
      _minPriority = minPriority;
      _newTaskCount = 0;
      _userNoticeUrl = null;
      _userNotice = null;
      AppConfig.Logger.Debug("Min Priority: " + _minPriority, "Start");
      // Storing the callback here also fires any callback still pending from an earlier call.
      if (callBack != null) HandleCompleteCallback(callBack);
      // Below realtime priority, transfers left in progress or in error by earlier runs are made
      // pending again so they are retried; a realtime-only start leaves them as they are.
      if (minPriority < Transfer.PRIORITY_REALTIME) {
        Transfer.ResetInProgressToPending();
        Transfer.ResetErrorsToPending();
      }
      // Set before queuing, so a second Start made while the thread is still being scheduled
      // returns early.
      IsRunning = true;
      TransfersFailed = false;
      // Kick off a new thread to run background transfers.
      ThreadPool.QueueUserWorkItem(p => {
        // Stays empty on success; each catch below sets it, and Complete turns any non-empty value
        // into the failure notification.
        string failMsg = string.Empty;
        // Set to false only when a QuitTransfersException caught directly reports a connection
        // failure; every other outcome records the last connection as OK.
        bool okToMarkLastConnection = true;

        try {
          // A new source for each run; Stop reaches the loops through Complete, which cancels this
          // source from another thread.
          CancelSource = new CancellationTokenSource();
          CancellationToken cancelToken = CancelSource.Token;
          // User Content and Task Search get first priority.
          foreach (TransferType type in PriorityTypes) {
            var trans = Transfer.GetNextForProcessing(type);
            while (trans != null) {
              // Cancellation is checked between transfers, so a transfer already inside
              // RunTransfer finishes first.
              cancelToken.ThrowIfCancellationRequested();
              // If the app configuration has been emptied the run ends quietly; the finally block
              // still calls Complete.
              if (AppConfig.IsEmpty)
                return;
              // RunTransfer catches handler errors itself; an exception thrown from
              // HandleTransferError, such as QuitTransfersException, escapes it and ends this
              // phase.
              RunTransfer(trans);
              trans = Transfer.GetNextForProcessing(type);
            }
          }
          var tasks = new System.Threading.Tasks.Task[MAX_PARALLEL];
          for (int i = 0; i < MAX_PARALLEL; ++i) {
            // Each task loops on GetNextForProcessing with the same minimum priority and stops
            // when it returns null, so the tasks share the remaining queue.
            tasks[i] = System.Threading.Tasks.Task.Factory.StartNew(() => {
              var trans = Transfer.GetNextForProcessing(_minPriority);
              while (trans != null) {
                // The token was copied before the tasks start, so setting CancelSource to null in
                // Complete does not affect these checks.
                cancelToken.ThrowIfCancellationRequested();
                if (AppConfig.IsEmpty)
                  return;
                RunTransfer(trans);
                trans = Transfer.GetNextForProcessing(_minPriority);
              }
            });
          }
          // WaitAll wraps task exceptions in an AggregateException, so the catch below reads its
          // InnerException, which is the first one, to pick the message.
          System.Threading.Tasks.Task.WaitAll(tasks);
        } catch (OperationCanceledException ex1) {
          // A cancellation during the priority phase is only logged and leaves failMsg empty.
          AppConfig.Logger.Debug(ex1.Message, "Start");
        } catch (AggregateException aex) {
          var ex = aex.InnerException;
          if (ex is null) {
            AppConfig.Logger.Error(aex, null, false, "Start");
          } else {
            // A QuitTransfersException from the parallel phase gets the no-connection message, but
            // its IsConnectionFailure flag is not read here, so the last connection is still
            // recorded as OK.
            if (ex is QuitTransfersException) {
              failMsg = AppStrings.Current.SynchronisationFailedNoConn;
            } else if (ex is OperationCanceledException) {
              failMsg = null; // not really a problem - just cancelled.
            } else if (ex is not null) {
              failMsg = AppStrings.Current.SynchronisationFailed;
            }
            AppConfig.Logger.Error(ex, null, false, "Start");
          }
        } catch (QuitTransfersException ex) {
          // Only a connection failure marks the last connection as not OK; the account-related
          // quits thrown with false leave it OK.
          okToMarkLastConnection = !ex.IsConnectionFailure;
          failMsg = AppStrings.Current.SynchronisationFailedNoConn;
          AppConfig.Logger.Error(ex, null, false, "Start");
        } catch (Exception ex) {
          failMsg = AppStrings.Current.SynchronisationFailed;
          AppConfig.Logger.Error(ex, null, false, "Start");
        } finally {
          // Runs on every exit, including the early return inside the loops when the configuration
          // is empty.
          AppConfig.DeviceInfo.LastConnectionOk = okToMarkLastConnection;
          // The source is disposed and cleared here, so Complete, called next, finds null and
          // skips Cancel.
          if (CancelSource != null) CancelSource.Dispose();
          CancelSource = null;
          Complete(failMsg);
        }
      });
    }

    /// <summary>
    /// Stops the Transfers Worker - Temporarily running transfers will be allowed to finish -
    /// but Complete won't get called.
    /// </summary>
    public static void Stop() {
      // Goes through Complete with force: the token is cancelled, no notification or reload
      // happens, the pending callback is dropped without being called, and IsRunning becomes false
      // at once. The worker thread still runs its own finally and calls Complete again when its
      // loop exits.
      if (IsRunning || IsDisabled) {
        Complete(null, true);
      }
    }

    #endregion

    /// <summary>
    /// Called whenever the TransferWorker completes - after having finished or error'd and before it's 
    /// terminated.
    /// </summary>
    /// <param name="failMsg">The optional message that shows the reason why the transfer process failed.</param>
    private static void Complete(string failMsg, bool force = false) {
      try {
        // Cancelling here is how Stop reaches the worker's loops; on the normal path the worker's
        // finally has already cleared the source, so this step is skipped.
        if (CancelSource != null) {
          CancelSource.Cancel();
          CancelSource = null;
        }

        AppConfig.Logger.Debug("Had Failed Txs: " + TransfersFailed, "Complete");
        // With no user, nothing else runs except the finally that clears IsRunning, and the
        // callback stays pending.
        if (AppConfig.User == null) {
          return;
        }
        // Completed transfers are removed in bulk here; CompleteTransfer only marks them.
        Transfer.DeleteCompleted();

        AppConfig.DeviceInfo?.PurgeIconCache();
        // Force garbage collection of the large file downloads we've been storing in memory. 
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

        // Update the UI if necessary.
        if (!force && !IsSilent) {
          // Any failure, including a generic one, shows the no-connection text rather than failMsg
          // itself; otherwise the order is server notice, then new-task count, then the plain
          // completion message.
          if (failMsg.HasValue()) {
            AppConfig.DeviceInfo?.ShowNotification(AppStrings.Current.AppName,
              AppStrings.Current.SynchronisationFailedNoConn);
          } else if (_userNotice.HasValue()) {
            AppConfig.DeviceInfo?.ShowNotification(AppStrings.Current.AppName, _userNotice, false, _userNoticeUrl, 0);
          } else if (_newTaskCount > 0) {
            AppConfig.DeviceInfo?.ShowNotification(AppStrings.Current.AppName,
              string.Format(AppStrings.Current.TaskUpdates, _newTaskCount));
          } else {
            AppConfig.DeviceInfo?.ShowNotification(AppStrings.Current.AppName,
              AppStrings.Current.SynchronisationCompleted);
          }
          // Only a presenter that implements IScreenPresenter is reloaded; other screens keep
          // their state.
          var sp = AppConfig.Navigation.CurrentPresenter as IScreenPresenter;
          sp?.Reload(true);
        }
        // A forced stop discards the pending callback without calling it; a normal end invokes it
        // through HandleCompleteCallback(null), which also leaves nothing pending.
        if (force) {
          _completedCallback = null;
        } else {
          HandleCompleteCallback(null);
        }
      } catch {
      } finally {
        // The empty catch swallows any error above and this finally always runs, so a failing
        // Complete still clears IsRunning and does not block later runs.
        IsRunning = false;
      }
    }

    #region Run Transfer Handlers

    /// <summary>
    /// The main logic of the TransferWorker, processes transfers based on their type.
    /// </summary>
    /// <param name="transfer">The Transfer object.</param>
    private static void RunTransfer(Transfer transfer) {
      // A transfer without its own Url uses the API service URL; HandleTransferError may later
      // switch Url to a provider fallback URL.
      if (transfer.Url.IsNullOrEmpty())
        transfer.Url = AppConfig.Settings.ApiServiceUrl;
      // The same text is logged at start and in finally, so lines from interleaved threads can be
      // paired by thread id and transfer id.
      string txId = $"[Thread: {Thread.CurrentThread.ManagedThreadId}] {transfer.TransferType} TxId:{transfer.Id}, TypeId: {transfer.TypeId}, Url: {transfer.Url}";
      AppConfig.Logger.Debug(txId, "RunTransfer");
      try {
        switch (transfer.TransferType) {
        case TransferType.ProviderFile:
        case TransferType.ScreenFile:
        case TransferType.PublicFile:
        case TransferType.FormEntryFileDown:
          DownloadFile(transfer);
          break;
        case TransferType.DocFile:
        case TransferType.TaskFile:
          DownloadChunkedFile(transfer); // from File Chunking
          break;
        case TransferType.DataSources:
          DownloadDataSources(transfer);
          break;
        case TransferType.HostedDS:
          DownloadHostedDS(transfer);
          break;
        case TransferType.FormEntry:
          UploadEntry(transfer);
          break;
        case TransferType.InitEntryFileUploads:
          InitEntryFileUploads(transfer);
          break;
        case TransferType.FormEntryFileUp:
          UploadFile(transfer); // comes from file chunking.
          break;
        case TransferType.TaskUpdate:
          UploadTask(transfer);
          break;
        case TransferType.UserContentSearch:
          UserContent(transfer);
          break;
        case TransferType.UserTaskSearch:
          UserTaskSearch(transfer);
          break;
        // These chunk and connector types have no handler here; such transfers are only logged and
        // are neither completed nor marked as failed.
        case TransferType.ChunkUploaded:
        case TransferType.ChunkDownloaded:
        case TransferType.ChunkDownloadedAndAssembled:
        case TransferType.ChunkUploadedfilesComplete:
        case TransferType.DSConnectors:
        default:
          AppConfig.Logger.Error("Unknown TransferType: " + transfer.TransferType);
          break;
        }
      } catch (Exception ex) {
        // Every handler error ends here, so one failed transfer does not stop the loop unless
        // HandleTransferError throws.
        HandleTransferError(ex, transfer);
      } finally {
        AppConfig.Logger.Debug(txId, "RunTransfer");
      }
    }

    /// <summary>
    /// Marks the Transfer as Complete, sets Completed Date to Now
    /// </summary>
    /// <param name="transfer">The Transfer object that has been completed.</param>
    private static void CompleteTransfer(Transfer transfer) {
      // Only marks the row; Transfer.DeleteCompleted in Complete removes completed rows at the end
      // of the run.
      transfer.TransferStatus = TransferStatus.Complete;
      transfer.TransferEnd = CoreTime.UtcNow;
      transfer.Update();
    }

    /// <summary>
    /// Records the failure on the transfer, then decides what happens to it in order: connection
    /// failures end the run, account errors log the user out, entry, file and task uploads are kept
    /// for retry, realtime transfers and those past five attempts are deleted, and the rest may
    /// move to the provider's next URL.
    /// </summary>
    private static void HandleTransferError(Exception ex, Transfer transfer) {
      // Once the app configuration is empty, the transfer is not touched at all.
      if (AppConfig.IsEmpty)
        return;
      var errorText = ex.ToLogString();
      transfer.LastError = errorText.Substring(0, Math.Min(errorText.Length, MAX_ERROR_LENGTH));
      transfer.TransferEnd = CoreTime.UtcNow;
      transfer.TransferStatus = TransferStatus.Error;
      // Attempts counts failures; it drives the more-than-five deletion rules below.
      transfer.Attempts++;
      TransfersFailed = true;

      // If we have network connection issues, we set the transfer back to pending and simply
      // terminate the Transfer Worker.
      if (ex.IsConnectionFailure() && transfer.TransferType != TransferType.DSConnectors &&
          transfer.TransferType != TransferType.HostedDS) {
        // Connection failures save the transfer in Error status and throw
        // QuitTransfersException(true), ending the whole run; hosted and connector data source
        // transfers are excluded and fall through to the retry rules.
        transfer.Update();
        throw new QuitTransfersException(true);
      }

      // Anything with HTTP URLs are important
      if (!ex.IsConnectionFailure()) {
        // Failures other than connection failures are also reported as a device event for this
        // transfer.
        DeviceEvent.TransferFailed(transfer, ex);
      }

      // If it's a 401, user is no longer authorized -
      if (ex is WebServiceException webEx) {
        // An unauthorized error logs the user out and returns without saving, so the Error status
        // and attempt count set above are not stored; the run itself goes on.
        if (webEx.ErrorCode == "UnauthorizedAccessException") {
          AppConfig.Navigation.LogOut(AppStrings.Current.CouldNotLogin, true);
          return;
        }
        // Device limit, user limit and suspension errors save the transfer, log out and throw
        // QuitTransfersException(false), which stops the run without marking the connection as
        // failed.
        if (webEx.ErrorCode == "DeviceLimitException") {
          transfer.Update();
          AppConfig.Navigation.LogOut(AppStrings.Current.DeviceLimitsMessage, true);
          throw new QuitTransfersException(false);
        }
        if (webEx.ErrorCode == "UserLimitException") {
          transfer.Update();
          AppConfig.Navigation.LogOut(AppStrings.Current.UserLimitsMessage, true);
          throw new QuitTransfersException(false);
        }
        if (webEx.ErrorCode == "AccountSuspendedException") {
          transfer.Update();
          // A server message containing "Trial" in any letter case selects the trial-ended text
          // instead of the suspension text.
          AppConfig.Navigation.LogOut(webEx.Message.ContainsIgnoreCase("Trial")
                                        ? AppStrings.Current.TrialPeriodEnded
                                        : AppStrings.Current.AccountSuspendedMessage, true);
          throw new QuitTransfersException(false);
        }
        // Formats OsVersionTooLow with the server's ErrorMessage, logs out and returns without
        // saving the transfer; any other error code falls through to the retry rules.
        if (webEx.ErrorCode == "BelowMinOSLevelException") {
          AppConfig.Navigation.LogOut(AppStrings.Current.OsVersionTooLow.FormatWith(webEx.ErrorMessage),
                                      true);
          return;
        }
      } else {
        // Kill FileAppChunking Transfers that are returning 404 File not found errors as
        // the data might have been deleted - removed after 5 attempts.
        if (ex is DirectoryNotFoundException || ex is FileNotFoundException) {
          // Missing-file errors delete a FormEntryFileDown transfer only once Attempts exceeds
          // five, that is on the sixth failure; earlier ones fall through and are kept.
          if (transfer.TransferType == TransferType.FormEntryFileDown && transfer.Attempts > 5) {
            transfer.Delete();
            return;
          }
        }
      }

      // Attempts are incremented so it's no longer a Priority transfer.
      if (transfer.TransferType == TransferType.FormEntry || transfer.TransferType == TransferType.InitEntryFileUploads
             || transfer.TransferType == TransferType.FormEntryFileUp
             || transfer.TransferType == TransferType.FormEntryFileDown
             || transfer.TransferType == TransferType.TaskUpdate) {
        // These entry, file and task types are never deleted here: they are saved in Error status
        // and retried after a later Start below realtime priority resets errors to pending.
        transfer.Update();
        return;
      }

      // Necessary or we'll have an infinite loop trying to get UserContentSearch.
      if (transfer.Priority == Transfer.PRIORITY_REALTIME) {
        // Deleting a failed realtime transfer removes it from the queue, so the priority loop's
        // next GetNextForProcessing call can move past it.
        transfer.Delete();
        return;
      }

      // Other transfers survive five failures; the sixth deletes them.
      if (transfer.Attempts > 5) {
        transfer.Delete();
        return;
      }

      var provider = AppConfig.Provider;
      if (provider is not null) {
        // Failover only moves forward: a transfer on PrimaryUrl moves to SecondaryUrl and one on
        // SecondaryUrl to TertiaryUrl, each set back to Pending; a transfer on TertiaryUrl or any
        // other URL stays in Error.
        if (!provider.SecondaryUrl.IsNullOrEmpty() && provider.PrimaryUrl == transfer.Url) {
          transfer.Url = provider.SecondaryUrl;
          transfer.TransferStatus = TransferStatus.Pending;
        } else if (!provider.TertiaryUrl.IsNullOrEmpty() && provider.SecondaryUrl == transfer.Url) {
          transfer.Url = provider.TertiaryUrl;
          transfer.TransferStatus = TransferStatus.Pending;
        }
      }

      transfer.Update();
    }

    /// <summary>
    /// Sends every local task's id, ETag and status with the last task check time, so the server
    /// can answer with new or changed tasks and the full list of task ids it still knows.
    /// </summary>
    private static void UserTaskSearch(Transfer transfer) {
      var accessKey = ServiceAccess.MakeAccessKey(transfer.ProviderId);
      // Builds the request for the Task Tags
      var request = new TaskSearch {
        AccessKey = accessKey,
        LastUpdated = DateTime.SpecifyKind(AppConfig.User.LastTaskCheck, DateTimeKind.Utc),
        TaskTags = new List<EntityTag>()
      };
      // Adds tag info so client can find out if it needs updates to user content.
      foreach (var t in Task.GetTasks(false)) {
        request.TaskTags.Add(new EntityTag { Id = t.Id, ETag = t.ETag, Status = t.Status.ToString() });
      }
      TaskSearchResponse r = null;
      // 20-second timeout; the client is disposed before the response is processed.
      using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 20) }) {
        r = client.Post<TaskSearchResponse>("tasksearch", request);
      }
      ProcessUserTaskSearchResponse(r, transfer);
    }

    private static void ProcessUserTaskSearchResponse(TaskSearchResponse response, Transfer transfer) {
      // The task list is read before new tasks are stored, so tasks added from this response are
      // not candidates for the deletion pass below.
      var existingTasks = Task.GetTasks(false);
      // If there are tasks to download, add the ones that are new or missing.
      if ((response.NewTasks != null) && (response.NewTasks.Count > 0)) {
        foreach (var td in response.NewTasks) {
          // _newTaskCount is raised only when FromDownload returns true for a downloaded task.
          if (Task.FromDownload(td, transfer.Priority)) {
            _newTaskCount++;
          }
        }
      }
      // Deletes local completed tasks.
      if (existingTasks != null) {
        foreach (var task in existingTasks) {
          // A null TaskIds deletes nothing; an empty list deletes every task that existed locally
          // before this response.
          if ((response.TaskIds != null) && (!response.TaskIds.Exists(i => i == task.Id))) {
            task.Delete();
          }
        }
      }

      // A Local timestamp is converted to UTC; any other kind is relabelled as UTC without
      // shifting the clock value.
      if (response.LastUpdated.Kind == DateTimeKind.Local) {
        AppConfig.User.LastTaskCheck = response.LastUpdated.ToUniversalTime();
      } else {
        AppConfig.User.LastTaskCheck = DateTime.SpecifyKind(response.LastUpdated, DateTimeKind.Utc);
      }

      // Register Device responses are returned on the next UserTaskSearch, since both are high priority.
      if (response.UserData is not null) {
        AppConfig.User.FromUserTx(response.UserData);
      }

      AppConfig.User.Upsert();

      // Repeat the whole process if the server returned there were more tasks.
      if (response.HasMoreTasks) {
        // HasMoreTasks recurses with the same transfer, whose next request uses the LastTaskCheck
        // just saved and the larger local task list; the transfer completes only after the last
        // page.
        UserTaskSearch(transfer);
      } else {
        CompleteTransfer(transfer);
      }
    }

    /// <summary>
    /// Builds a content request with the last content check time, the provider and translation
    /// ETags, and id/ETag pairs for local screens and docs, so the server can return only what
    /// changed.
    /// </summary>
    private static void UserContent(Transfer transfer) {
      UserContentTx request = new UserContentTx {
        AccessKey = ServiceAccess.MakeAccessKey(transfer.ProviderId),
        LastUpdated = DateTime.SpecifyKind(AppConfig.User.LastContentCheck, DateTimeKind.Utc),
        ProviderTag = AppConfig.Provider.ETag,
        TranslationsTag = AppConfig.Provider.TranslationsETag,
        ScreenTags = new List<EntityTag>(),
        DocTags = new List<EntityTag>(),
        PnsId = AppConfig.User.PnsIdPlain,
        AppVersion = AppConfig.FullAppVersion, WebForm = AppConfig.WebForm
      };

      if (AppConfig.User.IsSupportLogin) {
        request.AppVersion = null; // server no longer works well with his legacy modality :)
      }

      // Location is sent only when the provider config asks for it and a position is known.
      if (AppConfig.Provider.Config.LogUserLocation && AppConfig.Geo.LastPosition != null) {
        request.Location = AppConfig.Geo.LastPosition;
      }

      // For the provider ids listed here, screens marked for deletion are included in the tags;
      // for all other providers they are left out.
      bool excludeExtraData = !(AppConfig.Provider.MasterId.In(new[] { 43304 }) || AppConfig.Provider.Id.In(new[] { 46849 }));
      var screens = Screen.GetAll<Screen>(ignoreMarkForDeleted: excludeExtraData);
      foreach (var s in screens) {
        request.ScreenTags.Add(new EntityTag { Id = s.Id, ETag = s.ETag });
      }

      foreach (var doc in DocDefinition.GetAll()) {
        request.DocTags.Add(new EntityTag { Id = doc.Id, ETag = doc.ETag });
      }
      UserContentTxResponse r = null;
      using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 30) }) {
        r = client.Post<UserContentTxResponse>("usercontent", request);
      }
      ProcessUserContentResponse(r, transfer);
    }

    private static void ProcessUserContentResponse(UserContentTxResponse r, Transfer transfer) {
      // Logged out.
      if (AppConfig.User == null)
        throw new ArgumentException("User has logged out");

      // The notice and its URL are overwritten on each response, including with null, so Complete
      // shows the latest one of the run.
      _userNotice = r.UserNotice;
      _userNoticeUrl = r.UserNoticeUrl;
      // These JSV fields are replaced only when the server sends them; null keeps the stored
      // value.
      if (r.MetaDataJsv != null)
        AppConfig.User.MetaDataJsv = r.MetaDataJsv;
      if (r.UserGroupsJsv != null)
        AppConfig.User.UserGroupsJsv = r.UserGroupsJsv;

      if (r.ProviderUpdate != null)
        Provider.FromDownload(r.ProviderUpdate);

      // The translations and their ETag are stored together, so the next request's TranslationsTag
      // matches what was saved.
      if (r.NewTranslationJsv != null) {
        AppStrings.Current.StoreTranslationJsv(r.NewTranslationJsv);
        AppConfig.Provider.TranslationsETag = r.TranslationETag;
        AppConfig.Provider.Update();
      }

      if (r.AppConfig != null) {
        AppConfig.Provider.FromDownload(r.AppConfig, transfer);
      }

      // Delete missing screens
      foreach (var screen in Screen.GetAll<Screen>(ignoreMarkForDeleted: false)) {
        // Delete Screens that no longer exist on the server
        if (r.ScreenIds == null || !r.ScreenIds.Contains(screen.Id)) {
          // Screens missing from ScreenIds are deleted, and a null ScreenIds deletes every local
          // screen; marked-for-deletion screens are included because this list is read with
          // ignoreMarkForDeleted false.
          screen.Delete();
        } else if (AppConfig.Provider.MasterId.In(new[] { 43304 }) || AppConfig.Provider.Id.In(new[] { 46849 })) {
          // For the same provider ids as in UserContent, a screen the server still lists loses its
          // deletion mark.
          if (screen.MarkedForDeletion) {
            screen.MarkedForDeletion = false;
            screen.Update();
          }
        }
      }
      if (r.NewScreens != null && r.NewScreens.Count > 0) {
        // Download other new Screens
        foreach (var sd in r.NewScreens) {
          // New screens get this transfer's priority, while new docs below always use
          // PRIORITY_BG_LOW.
          Screen.FromDownload(sd, transfer.Priority);
        }
      }
      // Delete missing documents
      foreach (var doc in DocDefinition.GetAll()) {
        // CanDelete decides from the server's DocIds whether each local doc is removed.
        if (doc.CanDelete(r.DocIds))
          doc.Delete();
      }

      if (r.NewDocs != null && r.NewDocs.Count > 0) {
        // Download other new Docs
        foreach (var dd in r.NewDocs) {
          DocDefinition.FromDownload(dd, Transfer.PRIORITY_BG_LOW);
        }
      }

      if (r.MissingFileRequests.HasValues()) {
        try {
          // Created when missing so the filter below can read it.
          AppConfig.User.CompletedFileRequests ??= new List<string>();
          // Existing FormEntryFileUp transfers are read once and matched by file name, ignoring
          // case.
          var existingTransfers = Transfer.Get(TransferType.FormEntryFileUp);

          foreach (var request in r.MissingFileRequests) {
            var dataDir = FormEntry.GetDataDirectory(request.EntryId);
            // A requested name is dropped when it was already completed, is already queued for
            // upload, or is missing from the entry's data directory; RemoveAll edits the
            // response's lists in place before they are passed on.
            request.FileNames.RemoveAll(f =>
              AppConfig.User.CompletedFileRequests.Contains(f)
              || existingTransfers.Any(t => Path.GetFileName(t.FilePath).FastEqualsIgnoreCase(f))
              || !AppConfig.FileSystem.FileExists(Path.Combine(dataDir, f)));

          }

          // Any failure in this block is swallowed, so the rest of the content update still runs.
          SupportUtils.UploadMissingFiles(r.MissingFileRequests);
        }
        catch (Exception) {
        }
      }

      // A dump request runs once per distinct value and never for support logins; LastDumpRequest
      // is saved further down, so a repeated value is skipped next time.
      if (r.DumpRequest.HasValue() && (AppConfig.User.LastDumpRequest != r.DumpRequest) && !AppConfig.User.IsSupportLogin) {
        try {
          var userDbPath = DbHelper.Users.Path;
          var appDbPath = DbHelper.App.Path;
          // Connections are reset before each database file is copied beside itself with a .copy
          // suffix.
          DbHelper.ResetConnections();
          AppConfig.FileSystem.FileCopy(userDbPath, userDbPath + ".copy");
          AppConfig.FileSystem.FileCopy(appDbPath, appDbPath + ".copy");
          // The upload runs in another thread-pool item with the original paths, and this method
          // does not wait for it.
          ThreadPool.QueueUserWorkItem((w) => { SupportUtils.UploadAppState(r.DumpRequest, userDbPath, appDbPath); });
        }
        catch (Exception e) {
          AppConfig.Logger.Error("TransferWorker.ProcessUserContentResponse", e);
        }
      }

      if (AppConfig.Settings is not null) {
        // Feature flags are saved only when the server sends a value that differs from the current
        // one.
        if (r.AppFeatureFlags.HasValue && AppConfig.Settings.EnabledFeatures != r.AppFeatureFlags.GetValueOrDefault()) {
          AppConfig.Settings.EnabledFeatures = r.AppFeatureFlags.GetValueOrDefault();
          AppConfig.Settings.Save();
        }
      }

      // LastContentCheck is relabelled as UTC without conversion, unlike the task search, which
      // converts Local times.
      AppConfig.User.LogLevel = r.LogLevel;
      AppConfig.User.StartScreenKey = r.StartScreenKey;
      AppConfig.User.LastContentCheck = DateTime.SpecifyKind(r.LastUpdated, DateTimeKind.Utc);
      AppConfig.User.LastDumpRequest = r.DumpRequest;
      // ProviderId falls back to 0 when there is no provider.
      AppConfig.User.ProviderId = AppConfig.Provider?.Id ?? 0;
      AppConfig.User.ProviderName = AppConfig.Provider?.Name;
      if (r.ConfigJsv.HasValue()) {
        AppConfig.User.ConfigJsv = r.ConfigJsv;
      }
      // The id lists are stored as received, including null.
      AppConfig.User.ScreenIds = r.ScreenIds;
      AppConfig.User.DocIds = r.DocIds;
      AppConfig.User.Upsert();
      AppConfig.SetUser(AppConfig.User);
      CompleteTransfer(transfer);
    }

    /// <summary>
    /// With a TypeId it asks about that one source; with Guid.Empty it asks about every stored
    /// source. The request's LastUpdated is built from the sources' own timestamps.
    /// </summary>
    private static void DownloadDataSources(Transfer transfer) {
      // This only restricts the last updated time in the search to HostedDS sources.
      var lastUpdated = DateTime.MinValue;
      var ids = new List<Guid>();
      var entryTags = new List<EntityTag>();
      if (transfer.TypeId != Guid.Empty) {
        ids.Add(transfer.TypeId);
        entryTags.Add(new EntityTag { Id = transfer.TypeId });
        var ds = DataSource.Get(transfer.TypeId);
        if (ds is not null) {
          entryTags[0].ETag = ds.ETag;
          // A source with rows sends its ETag and its LastUpdated; an empty one sends an empty
          // ETag and keeps DateTime.MinValue as LastUpdated.
          if (ds.RowCount > 0) {
            lastUpdated = ds.LastUpdated;
          } else {
            entryTags[0].ETag = string.Empty;
          }
        }
      } else {
        var sources = DataSource.GetAll();
        if (sources is not null) {
          foreach (var source in sources) {
            ids.Add(source.Id);
            var et = new EntityTag { Id = source.Id, ETag = source.ETag };
            // A non-app source that is empty or has no ETag clears its ETag and resets lastUpdated
            // to ten years back, even if an earlier source had set an older value.
            if (!AppDataSource.IsAppType(source.Id)) {
              if (source.RowCount == 0 || string.IsNullOrEmpty(source.ETag)) {
                lastUpdated = CoreTime.Now.AddYears(-10);
                et.ETag = string.Empty;
              }
            }
            entryTags.Add(et);
            // Keeps the earliest timestamp seen: the first source always sets it because the start
            // value is MinValue, and sources updated 3 and 1 days ago give 3 days ago.
            if (lastUpdated == DateTime.MinValue || source.LastUpdated < lastUpdated) {
              lastUpdated = source.LastUpdated;
            }
          }
        }
      }
      // No ids, as when nothing is stored, completes the transfer without a request.
      if (ids.Count == 0) {
        CompleteTransfer(transfer);
        return;
      }
      var request = new DataSourceTx {
        AccessKey = ServiceAccess.MakeAccessKey(transfer.ProviderId),
        Ids = ids,
        LastUpdated = DateTime.SpecifyKind(lastUpdated, DateTimeKind.Utc),
        DataSourceTags = entryTags
      };
      DataSourceTxResponse response = null;
      // Two-minute timeout, longer than any other post in this worker.
      using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 2, 0) }) {
        response = client.Post<DataSourceTxResponse>("datasources", request);
      }
      ProcessDataSourceResponse(response, transfer, ids);
    }

    private static void ProcessDataSourceResponse(DataSourceTxResponse r, Transfer transfer, List<Guid> ids) {
      // A null response completes the transfer without changing anything.
      if (r == null) {
        CompleteTransfer(transfer);
        return;
      }
      // The server's LastUpdated, relabelled as UTC, is stamped on updated sources and on each
      // requested source below.
      var lastUpdated = DateTime.SpecifyKind(r.LastUpdated, DateTimeKind.Utc);
      if (r.Deleteds != null && r.Deleteds.Count > 0) {
        foreach (var id in r.Deleteds) {
          var ds = DataSource.Get(id);
          ds?.Delete();
        }
      }
      if (r.Updateds != null && r.Updateds.Count > 0) {
        // add updated or add new
        foreach (var sd in r.Updateds) {
          DataSource.FromDownload(sd, lastUpdated, transfer.Priority);
        }
      }
      // Is it a hosted DataSource?  If so, more searches will occur as those sources will need downloading.
      var gotHostedDs = false;
      if (transfer.TypeId != Guid.Empty) {
        var dataSource = DataSource.Get(transfer.TypeId);
        if (dataSource is not null) {
          dataSource.LastUpdated = lastUpdated;
          dataSource.Update();
          if (dataSource.HasConnector()) {
            gotHostedDs = true;
          }
        } else {
          AppConfig.Logger.Error("Expected to find List for id " + transfer.TypeId);
        }
      } else if (ids is not null) {
        // When a search for All Data Source happens we need to process all the hostedDs sources.
        foreach (var sourceId in ids) {
          var dataSource = DataSource.Get(sourceId);
          if (dataSource is not null) {
            dataSource.LastUpdated = lastUpdated;
            dataSource.Update();
            if (dataSource.HasConnector()) {
              gotHostedDs = true;
            }
          }
        }
      }
      // A single hosted-data-source schedule covers every requested source that has a connector.
      if (gotHostedDs) TransferScheduler.HostedDataSources(transfer.Priority);
      CompleteTransfer(transfer);
    }

    /// <summary>
    /// Calls a hosted connector URL with a GET, appending provider id, decrypted public key,
    /// URL-encoded email and device id; the appended text starts with '&amp;', so transfer.Url must
    /// already carry a query string.
    /// </summary>
    private static void DownloadHostedDS(Transfer transfer) {
      var publicKey = AppConfig.Provider.DecryptPublicKey();
      // Without a key no call is made, and the transfer is completed as it is.
      if (publicKey is null) {
        CompleteTransfer(transfer);
        return;
      }
      var completeUrl = transfer.Url;
      try {
        completeUrl = completeUrl +
          "&providerid={0}&integrationkey={1}&email={2}&deviceid={3}".FormatWith(AppConfig.Provider.Id, publicKey,
            HttpUtility.UrlEncode(AppConfig.User.EmailAddress), AppConfig.User.DeviceIdPlain);
        var connectorResponse =
          ServiceStackHttpUtils.GetJsonFromUrl(completeUrl, null, null).FromJson<HostedConnectorResponse>();
        ProcessHostedConnectorResponse(connectorResponse);
      } catch (Exception e) {
        // nice to know
        e.Data["HostedDSUrl"] = completeUrl;
        // The URL is attached to the exception data and rethrown to RunTransfer;
        // HandleTransferError then records it, and HostedDS connection failures do not end the
        // run.
        throw;
      }
      CompleteTransfer(transfer);
    }

    private static void ProcessHostedConnectorResponse(HostedConnectorResponse r) {
      if (r == null || r.DataSources == null || r.DataSources.Count == 0) {
        return;
      }
      foreach (var sd in r.DataSources) {
        // Matched by external id; connector data with no local source is ignored.
        var ds = DataSource.GetByExternalId(sd.Id);
        if (ds is not null) {
          // The source's own lock object is held while its rows are replaced; ConnectorLastUpdated
          // is then set and saved outside the lock.
          lock (ds.GetLockObj()) {
            ds.FromHostedConnector(sd);
          }
          ds.ConnectorLastUpdated = r.LastUpdated;
          ds.Update();
        }
      }
    }

    /// <summary>
    /// Asks the server for download details of a doc or task file and passes the reply to
    /// FileDownloader.
    /// </summary>
    private static void DownloadChunkedFile(Transfer transfer) {
      var filename = Path.GetFileName(transfer.FilePath);
      AppConfig.Logger.Debug(transfer.Id + ": DownloadFile: ", filename);

      var request = new DownloadTx {
        AccessKey = ServiceAccess.MakeAccessKey(transfer.ProviderId),
        Id = transfer.TypeId,
        Filename = filename,
        Type = transfer.TransferType
      };
      DownloadTxResponse r = null;
      using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 30) }) {
        r = client.Post<DownloadTxResponse>("download", request);
      }
      ProcessChunkedFileDownload(r, transfer);
    }

    private static void ProcessChunkedFileDownload(DownloadTxResponse r, Transfer transfer) {
      if ((r is not null) && (r.ResponseStatus is not null) && r.ResponseStatus.ErrorCode is not null) {
        // An error code in the response goes straight to HandleTransferError, not through
        // RunTransfer's catch; a QuitTransfersException thrown there still propagates.
        HandleTransferError(
          new Exception(r.ResponseStatus.ErrorCode + ": " + r.ResponseStatus.Message), transfer);
      } else {
        // adds to the static FileDownloader queue
        FileDownloader.AddToDownloads(transfer.FilePath, r, transfer.Attempts);
        // download starts!
        FileDownloader.DownloadAll();
        // upon completion we set the flag
        if (transfer.TransferType == TransferType.DocFile) {
          var doc = DocDefinition.Get(transfer.TypeId);
          doc.IsFileDownloaded = true;
          doc.Update();
        }

        CompleteTransfer(transfer);
      }
    }

    /// <summary>
    /// Streams a provider, screen, public or entry file to transfer.FilePath; public files are read
    /// from transfer.Url as given, the others from the files endpoint built by GetDirectFilesUrl.
    /// </summary>
    private static void DownloadFile(Transfer transfer) {
      var urltxt = string.Empty;
      var isPublicFile = transfer.TransferType == TransferType.PublicFile;
      // With the header-key feature, the access key goes in an AccessKey header and is left out of
      // the URL.
      var useHeaderKey = AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys);
      var akey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id);
      if (isPublicFile) {
        // The URL is different on the server for FileXferTypeEnum.PublicFile and has no filename consequently.
        urltxt = transfer.Url;
      } else {
        var filename = Path.GetFileName(transfer.FilePath);
        urltxt = GetDirectFilesUrl(transfer, filename, useHeaderKey, useHeaderKey ? string.Empty : akey);
      }
      // The logged URL is always built in header mode, so it never contains the access key.
      AppConfig.Logger.Debug(transfer.Id + ": DownloadFile: ",
        isPublicFile ? urltxt : GetDirectFilesUrl(transfer, Path.GetFileName(transfer.FilePath), true));
      using (var client = new WebDownload(60 * 1000)) {
        if (!isPublicFile && useHeaderKey) client.Headers.Add("AccessKey", akey);
        
        // The URL must be absolute; a relative one throws here and is handled as a transfer error.
        var uri = new Uri(urltxt, UriKind.Absolute);
        using (var archiveStream = client.OpenRead(uri)) {
          ProcessFileDownload(archiveStream, transfer);
        }
      }
    }

    // Writes the file using streaming mechanism.
    private static void ProcessFileDownload(Stream responseStream, Transfer transfer) {
      // FileMode.Create overwrites any existing file at the path.
      using (var fileStream = AppConfig.FileSystem.FileOpen(transfer.FilePath, FileMode.Create)) {
        int bytesRead;
        // 1 MB buffer: a 2.5 MB stream takes at least three reads, of up to 1 MB each, before Read
        // returns 0.
        var buffer = new byte[1024 * 1024];
        while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) != 0) {
          fileStream.Write(buffer, 0, bytesRead);
        }
        fileStream.Flush();
        fileStream.Close();
      }
      // When Details is set, it is passed to RemoveFromIconCache after the file is written.
      if (!transfer.Details.IsNullOrEmpty()) {
        AppConfig.DeviceInfo.RemoveFromIconCache(transfer.Details);
      }
      CompleteTransfer(transfer);
    }

    /// <summary>
    /// Posts a form entry's data, then ProcessEntryResponse schedules its file uploads.
    /// </summary>
    private static void UploadEntry(Transfer transfer) {
      var entry = FormEntry.Get(transfer.TypeId);
      // A missing entry completes the transfer, so it is not retried.
      if (entry is null) {
        CompleteTransfer(transfer);
        try {
          // Extra error-level trace lines are written only for the provider id and app code tested
          // here; any failure in that logging is ignored.
          if (AppConfig.Provider?.MasterId.In(new[] { 8 }) == true || AppConfig.Provider?.Id.In(new[] { 8 }) == true) {
            if (AppStrings.AppCode.FastEqualsIgnoreCase("bralevexfof")) {
              AppConfig.Logger.Error(
                $"UploadEntry - No Entry Found: Transfer ID - {transfer?.Id}, Entry ID: {transfer?.TypeId}", null, true);
            }
          }
        } catch {
        }
        return;
      }
      try {
        if (AppConfig.Provider?.MasterId.In(new[] { 8 }) == true || AppConfig.Provider?.Id.In(new[] { 8 }) == true) {
          if (AppStrings.AppCode.FastEqualsIgnoreCase("bralevexfof")) {
            AppConfig.Logger.Error(
              $"UploadEntry - Run Transfer Started: Transfer ID - {transfer?.Id}, Entry ID - {entry?.Id}");
          }
        }
      } catch {
      }

      var formData = entry.ToDTO();
      var request = new FormEntryTx {
        AccessKey = ServiceAccess.MakeAccessKey(formData.ProviderId), Data = formData
      };
      try {
        if (AppConfig.Provider?.MasterId.In(new[] { 8 }) == true || AppConfig.Provider?.Id.In(new[] { 8 }) == true) {
          if (AppStrings.AppCode.FastEqualsIgnoreCase("bralevexfof")) {
            AppConfig.Logger.Error(
              $"UploadEntry - FormEntryTx Created: Transfer ID - {transfer?.Id}, Entry ID - {entry?.Id}, XML - {formData?.XmlData?.Length}");
          }
        }
      } catch {
      }
      // For demo support logins
      if (AppConfig.SupportLogin is not null && AppConfig.SupportLogin.UploadFormForReal == false) {
        // When the support login is set not to upload for real, no request is sent, NeedsTransfer
        // stays set, and a blank response goes straight to ProcessEntryResponse.
        ProcessEntryResponse(new FormEntryTxResponse(), transfer, entry, formData.FileNames);
      } else {
        FormEntryTxResponse r = null;
        try {
          using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 30) }) {
            r = client.Post<FormEntryTxResponse>("formentry", request);
          }
        } catch (Exception) {
          // The rethrow skips the lines below, so NeedsTransfer stays set, and HandleTransferError
          // keeps the FormEntry transfer for retry.
          throw;
        }
        // Cleared and saved only after a successful post, so CheckForUpdates does not queue the
        // entry again.
        entry.NeedsTransfer = false;
        entry.Save();
        ProcessEntryResponse(r, transfer, entry, formData.FileNames);
      }
    }

    private static void ProcessEntryResponse(FormEntryTxResponse r, Transfer transfer, FormEntry entry,
      List<string> fileNames) {
      // The response object is not read. With local chunking a single InitEntryFileUploads
      // transfer is scheduled; without it, the DTO's file names are scheduled the older way.
      if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.FileAppLocalChunking)) {
        TransferScheduler.InitEntryFileUploads(entry.Id, entry.ProviderId, Transfer.PRIORITY_BG_NORMAL);
      } else {
        TransferScheduler.EntryFileUploadBackCompat(fileNames, entry.Id, entry.ProviderId, entry.DataDirectory, Transfer.PRIORITY_BG_NORMAL);
      }
      // The entry is deleted locally unless its screen exists and has a printing template or is
      // editable.
      if (entry.FormScreen == null ||
          (entry.FormScreen.HasPrintingTemplate == false && entry.FormScreen.IsEditable == false)) {
        entry.Delete(false);
      }
      CompleteTransfer(transfer);
    }

    private static void InitEntryFileUploads(Transfer transfer) {
      // Details holds an optional JSON list of file names; when it has values, only those files
      // are considered.
      var filterFileNames = JsonSerializer.DeserializeFromString<List<string>>(transfer.Details);
      var fileInfos = FormEntry.GetUploadFileInfos(transfer.TypeId, transfer.ProviderId);
      if (filterFileNames.HasValues())
        fileInfos = fileInfos.Where(u => filterFileNames.Any(f => f.FastEqualsIgnoreCase(u.FileName))).ToList();
      // None for the ones that have been chunked.
      if (fileInfos.HasValues() == false) {
        // Nothing to do - all files uploaded successfully.
        CompleteTransfer(transfer);
        return;
      }
      // Only files that are not direct uploads are registered with upload/chunkedfileinfo, and its
      // reply is ignored; direct uploads go straight to scheduling.
      var uploadInfos = fileInfos.Where(i => !i.IsDirectUpload).ToList();

      if (uploadInfos.HasValues()) {
        var request = new ChunkedFileInfoTx {
          AccessKey = ServiceAccess.MakeAccessKey(transfer.ProviderId), ChunkedFileInfos = uploadInfos
        };
        using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 30) }) {
          var notUsed = client.Post<ChunkedFileInfoTxResponse>("upload/chunkedfileinfo", request);
        }
      }

      // Per-file transfers are scheduled with the same filter, and then this transfer completes.
      TransferScheduler.EntryFileUpload(transfer.TypeId, transfer.ProviderId, Transfer.PRIORITY_BG_NORMAL, filterFileNames: filterFileNames);
      CompleteTransfer(transfer);
    }

    /// <summary>
    /// A missing task completes the transfer; otherwise its DTO is posted to taskupdate.
    /// </summary>
    private static void UploadTask(Transfer transfer) {
      var task = Task.Get(transfer.TypeId);
      if (task is null) {
        CompleteTransfer(transfer);
        return;
      }

      var tData = task.ToDTO();
      var request = new TaskUpdate { AccessKey = ServiceAccess.MakeAccessKey(task.ProviderId), Task = tData };
      TaskUpdateResponse r = null;
      using (var client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 30) }) {
        r = client.Post<TaskUpdateResponse>("taskupdate", request);
      }
      ProcessTaskUploadResponse(r, transfer, task);
    }

    private static void ProcessTaskUploadResponse(TaskUpdateResponse r, Transfer transfer, Task task) {
      // A Completed task is removed locally after a successful update; tasks in other states are
      // kept.
      if (task.Status == Common.TaskStatus.Completed) {
        task.Delete();
      }
      CompleteTransfer(transfer);
    }

    /// <summary>
    /// Uploads an entry file without local chunking: files under 102,400 bytes go in one post to
    /// the files endpoint, and larger ones start a chunked upload on the server.
    /// </summary>
    private static void UploadFileBackCompat(Transfer transfer) {
      // A wrong transfer type or a missing file completes the transfer without uploading.
      if (transfer.TransferType != TransferType.FormEntryFileUp || !AppConfig.FileSystem.FileExists(transfer.FilePath)) {

        CompleteTransfer(transfer);
        return;
      }

      // For demo support logins
      if (AppConfig.SupportLogin is not null && AppConfig.SupportLogin.UploadFormForReal == false) {
        // for UploadForms Demo we don't actually upload, but make a fake response to trigger createPdfs
        // this prohibits to download actual, already created, PDFs, but that's the whole point here...
        ProcessUploadDirectResponse(new FileTxResponse(), transfer);
        return;
      }
      // This first client has no base URL, because the direct upload posts to the full URL from
      // GetDirectFilesUrl.
      var client = new JsonServiceClient();
      var hasApiHeaderAccess = AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys);
      var akey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id);

      var filename = Path.GetFileName(transfer.FilePath);
      var fileLength = AppConfig.FileSystem.FileLength(transfer.FilePath);
      // For example, a 50,000-byte file takes the direct path and a 200,000-byte file takes the
      // chunked path.
      if (fileLength < (1024 * 100)) {
        // Internal file names get the entry id and provider id appended, so "name.ext" is sent as
        // "name.ext.{TypeId}.{ProviderId}".
        if (filename.HasValue() && FormEntry.IsInternalFileName(filename)) {
          filename = $"{filename}.{transfer.TypeId}.{transfer.ProviderId}";
        }
        var urltxt = GetDirectFilesUrl(transfer, filename, hasApiHeaderAccess, hasApiHeaderAccess ? string.Empty : akey);
        AppConfig.Logger.Debug(transfer.Id + ": UploadFile: " + GetDirectFilesUrl(transfer, filename, true),  "UploadFileBackCompat");
        client.Timeout = new TimeSpan(0, 0, 15);
        if (hasApiHeaderAccess) client.Headers.Add("AccessKey", akey);

        try {
          using (var fileStream = AppConfig.FileSystem.FileOpen(transfer.FilePath, FileMode.Open)) {
            var r = client.PostFile<FileTxResponse>(urltxt, fileStream, filename, "application/octet-stream", "file");
            fileStream.Close();
            ProcessUploadDirectResponse(r, transfer);
          }
        } catch (Exception ex) {
          // Direct-upload errors are handled here instead of reaching RunTransfer, so this method
          // returns normally after a failure.
          HandleTransferError(ex, transfer);
        }
        return;
      }
      // Need to chunk the upload.
      var request = new UploadTx {
        AccessKey = ServiceAccess.MakeAccessKey(transfer.ProviderId),
        Id = transfer.TypeId,
        Filename = filename,
        Type = TransferType.FormEntryFileUp,
        Bytes = (int)fileLength
      };
      AppConfig.Logger.Debug("TransferWorker " + transfer.Id + ": UploadFile", filename + ", bytes: " + fileLength);
      // A new client with transfer.Url as its base replaces the first one for the chunked request.
      client = new JsonServiceClient(transfer.Url) { Timeout = new TimeSpan(0, 0, 30) };

      // The server's reply supplies ChunkSize and UploadName for FileUploader.
      ProcessUploadChunkedResponse(client.Post<UploadTxResponse>("upload", request), transfer);
    }

    private static void UploadFile(Transfer transfer) {
      if (transfer.TransferType != TransferType.FormEntryFileUp || !AppConfig.FileSystem.FileExists(transfer.FilePath)) {
        CompleteTransfer(transfer);
        return;
      }

      // For demo support logins
      if (AppConfig.SupportLogin is not null && AppConfig.SupportLogin.UploadFormForReal == false) {
        // for UploadForms Demo we don't actually upload, but make a fake response to trigger createPdfs
        // this prohibits to download actual, already created, PDFs, but that's the whole point here...
        ProcessUploadDirectResponse(new FileTxResponse(), transfer);
        return;
      }
      // Details is read as UploadFileInfo JSON; a null value or a direct-upload flag sends the
      // file through the older path.
      var fileInfo = JsonSerializer.DeserializeFromString<UploadFileInfo>(transfer.Details);

      // may have been adjusted due to noncompliant chunk sizes.
      if (fileInfo is null || fileInfo.IsDirectUpload) {
        UploadFileBackCompat(transfer);
        return;
      }

      // The chunked upload is handed to FileUploader and the upload service, and the transfer is
      // completed once it is queued, not when the bytes have arrived.
      FileUploader.AddToUploads(transfer.FilePath, fileInfo.ChunkSize, fileInfo.UploadName);
      AppConfig.UploadService.Run();
      CompleteFileTransfer(transfer);
    }

    private static void ProcessUploadChunkedResponse(UploadTxResponse r, Transfer transfer) {
      if (r is not null && r.ResponseStatus is not null && r.ResponseStatus.ErrorCode is not null) {
        HandleTransferError(new Exception(r.ResponseStatus.ErrorCode + ": " + r.ResponseStatus.Message), transfer);
      } else {

        FileUploader.AddToUploads(transfer.FilePath, r.ChunkSize, r.UploadName);
        AppConfig.UploadService.Run();
        CompleteFileTransfer(transfer);
      }
    }

    private static void ProcessUploadDirectResponse(FileTxResponse r, Transfer transfer) {
      if (r is not null && r.ResponseStatus is not null && r.ResponseStatus.ErrorCode is not null) {
        HandleTransferError(new Exception(r.ResponseStatus.ErrorCode + ": " + r.ResponseStatus.Message), transfer);
      } else {
        // The file was uploaded, so we don't need the file anymore, it's on the server.
        CompleteFileTransfer(transfer);
      }
    }

    //Support method to cleanup after FileTransfer completes
    private static void CompleteFileTransfer(Transfer transfer) {
      // Cleanup runs only for FormEntryFileUp transfers whose entry has no HistoryEntry: the local
      // file is deleted, and its directory too once it is empty.
      if (transfer.TransferType == TransferType.FormEntryFileUp && HistoryEntry.Get(transfer.TypeId) is null) {
        if (AppConfig.FileSystem.FileExists(transfer.FilePath)) {
          // The file was uploaded, so we don't need the file anymore, it's on the server.
          AppConfig.FileSystem.FileDelete(transfer.FilePath);
        }
        var fileXferPath = Path.GetDirectoryName(transfer.FilePath);
        var fileXferLst = AppConfig.FileSystem.DirectoryList(fileXferPath);
        // A null listing is treated as an empty directory.
        if (fileXferLst == null || fileXferLst.Length == 0) {
          AppConfig.FileSystem.DirectoryDelete(fileXferPath);
        }
      }
      CompleteTransfer(transfer);
    }

    //Support method to ensure consistent URL encoding across methods and avoid code duplication
    private static string GetDirectFilesUrl(Transfer transfer, string filename, bool hasApiHeaderAccess, string accessKey = "") {
      // "files/" is appended directly after transfer.Url with no separator added, and only the
      // file name is URL-encoded; for example, header mode with report.pdf gives
      // {Url}files/{TransferType}?filename=report.pdf&providerid=…&id=….
      if (hasApiHeaderAccess) {
        return $"{transfer.Url}files/{transfer.TransferType}?filename={filename.UrlEncode()}&providerid={transfer.ProviderId}&id={transfer.TypeId}";
      }
      return $"{transfer.Url}files/{transfer.TransferType}?accessKey={accessKey}&filename={filename.UrlEncode()}&providerid={transfer.ProviderId}&id={transfer.TypeId}";
    }

    #endregion

    // When the next callback is invoked it'll invoked also this special callback to ensure downloads are complete
    // before updating the display.
    private static void HandleCompleteCallback(Action newCallback = null) {
      // The previous callback runs inside the lock before the new one is stored; passing null runs
      // and clears the pending callback, which is how Complete delivers it.
      lock (CompleteCallbackLock) {
        _completedCallback?.Invoke();
        _completedCallback = newCallback;
      }
    }
  }
}
