using System;
using System.Threading;
using Synotec.Common;

namespace Synotec.Mobile.UI;

/// <summary>
/// Debounces one action on a worker: each Schedule replaces the pending run, so a burst of calls
/// leads to a single run after the last delay.
/// </summary>
public class BackgroundScheduler : IScheduler, IDisposable
{
    private const int DEFAULT_CANCEL_DELAY_MS = 100;
    private int _defaultDelayMs;
    private Action _action;
    private BackgroundWorker _worker;
    private CancellationTokenSource _cancellationSource;
    private readonly object _cancellationSourceLock = new();

    /// <summary>
    /// Create Scheduler. Without a default delay, 100ms is used when Schedule gets no delay.
    /// </summary>
    public BackgroundScheduler(BackgroundWorker worker, Action action, int? defaultDelayMs)
    {
        _worker = worker;
        _action = action;
        _defaultDelayMs = defaultDelayMs ?? DEFAULT_CANCEL_DELAY_MS;
    }

    /// <summary>
    /// Schedule with delayMs if provided, otherwise with the default delay
    /// If another schedule is currently pending this operation will cancel that one
    /// </summary>
    public void Schedule(int? delayMs = null)
    {
        // Cancel and replace happen under one lock so two concurrent calls cannot both leave a
        // live pending job.
        lock (_cancellationSourceLock)
        {
            _cancellationSource?.Cancel();
            _cancellationSource = _worker.Schedule(_action, delayMs ?? _defaultDelayMs);
        }
    }

    /// <summary>
    /// If runNow is true invoke the action immediately
    /// Otherwise Schedule with delayMs if provided, else with the default delay,
    /// cancelling any pending schedule
    /// </summary>
    public void ScheduleOrRunNow(bool runNow, int? delayMs = null)
    {
        if (runNow)
        {
            // Runs synchronously on the caller's thread and leaves any pending scheduled run in
            // place.
            _action();
            return;
        }
        Schedule(delayMs);
    }

    public void Cancel()
    {
        lock (_cancellationSourceLock)
        {
            _cancellationSource?.Cancel();
            _cancellationSource = null;
        }
    }

    public void Dispose()
    {
        // After Dispose the worker and action are null, so a later Schedule or
        // ScheduleOrRunNow(true) throws NullReferenceException.
        Cancel();
        _worker = null;
        _action = null;
    }
}
