/*
 * Runs queued actions on one dedicated background thread that is started lazily by the first
 * enqueue. Jobs go into a priority queue or a normal queue. The thread loop peeks the priority
 * head first, then the normal head, runs it, and dequeues it only afterwards, so a job stays at
 * the head while it runs. Delayed jobs are rotated to the back of their queue until due and
 * cancelled ones are dropped. Idle actions wait in a third queue that is fed into the normal queue
 * only when both job queues are empty. A manual-reset event wakes the sleeping thread, and Dispose
 * signals it to leave the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Synotec.Common;

namespace Synotec.Mobile.UI;

public class BackgroundWorker : IWorker, IDisposable
{
    /// <summary>
    /// Invoked on the worker thread: start before the first job of a busy stretch, finish once the
    /// queues drain, and exception for any job that throws.
    /// </summary>
    public Action OnStartProcessing;
    public Action OnFinishProcessing;
    public Action<Exception> OnException;

    public string Name { get; private set; }

    /// <summary>
    /// False only while the thread is blocked waiting on the signal; IsBusy reads it.
    /// </summary>
    private bool _isWorking;
    private bool _isDisposing;
    private readonly Thread _thread;
    /// <summary>
    /// Stays set until the loop resets it after waking, and the loop re-checks the queues after
    /// each reset, so an enqueue racing with the wait is still seen.
    /// </summary>
    private readonly ManualResetEventSlim _workSignal = new ManualResetEventSlim(false);
    private readonly ConcurrentQueue<Job> _queue = new ConcurrentQueue<Job>();
    private readonly ConcurrentQueue<Job> _priorityQueue = new ConcurrentQueue<Job>();
    private readonly ConcurrentQueue<Action> _pendingActionQueue = new ConcurrentQueue<Action>();
    private readonly object _threadStartLock = new object();

    public BackgroundWorker(string name)
    {
        Name = name;
        // Created but not started here; a background thread does not keep the process alive.
        _thread = new Thread(Process) { Name = name, IsBackground = true };
    }

    /// <summary>
    /// Double-checked start, because Thread.Start throws if called twice. Once disposing, an
    /// already-running thread returns quietly, but a thread that is not alive throws.
    /// </summary>
    private void EnsureStarted()
    {
        // Quick test and run to avoid lock
        if (_thread.IsAlive)
            return;
        // Need to ensure only started once
        lock (_threadStartLock)
        {
            if (_thread.IsAlive)
                return;
            if (_isDisposing)
                throw new InvalidOperationException($"{_thread.Name} is currently being disposed of. It cannot be started");
            _thread.Start();
        }
    }

    public BackgroundScheduler GetScheduler(Action action, int? defaultDelayMs = null)
    {
        return new BackgroundScheduler(this, action, defaultDelayMs);
    }

    /// <summary>
    /// The interface passes an int, so the scheduler's 100 ms fallback never applies on this path.
    /// </summary>
    IScheduler IWorker.GetScheduler(Action action, int defaultDelayMs)
        => GetScheduler(action, defaultDelayMs);

    /// <summary>
    /// Always a normal-priority job. The returned source lets the caller drop the job before it
    /// runs.
    /// </summary>
    public CancellationTokenSource Schedule(Action action, int delayMs)
    {
        var job = new Job(action, delayMs);
        var source = job.EnableCancellation();
        Queue(job);
        return source;
    }

    /// <summary>
    /// Zero delay and no cancellation source, so IsCancelled is always false for these jobs.
    /// </summary>
    public void Queue(Action action, bool isPriority = false)
    {
        Queue(new Job(action, 0, isPriority));
    }

    /// <summary>
    /// The action will be immediately executed if on bg thread,
    /// otherwise will queue to run later on bg thread.
    /// </summary>
    public void QueueOrRunIfAlreadyOnBgThread(Action action, bool isPriority = false)
    {
        // On the worker thread the action runs inline, ahead of anything still queued; a null
        // action is skipped here but queued otherwise.
        if (_thread == Thread.CurrentThread)
            action?.Invoke();
        else
            Queue(action, isPriority);
    }

    /// <summary>
    /// The action will be queued when background thread isn't busy.
    /// This is slightly better than queued action as it will start work
    /// the next time the thread 'sleeps'
    /// </summary>
    public void QueueToRunWhenIdle(Action action)
    {
        // Enqueued before the signal is set, so the woken thread finds it.
        _pendingActionQueue.Enqueue(action);
        EnsureStarted();
        _workSignal.Set();
    }

    private void Queue(Job job)
    {
        // If this throws while disposing, the job is never enqueued.
        EnsureStarted();
        if (job.IsPriority)
            _priorityQueue.Enqueue(job);
        else
            _queue.Enqueue(job);
        _workSignal.Set();
    }

    /// <summary>
    /// A set signal counts as busy, so this can be true briefly even when every queue is empty.
    /// </summary>
    public bool IsBusy { get { return HasJobs || !_pendingActionQueue.IsEmpty || _workSignal.IsSet || _isWorking; } }

    private bool HasJobs => !_queue.IsEmpty || !_priorityQueue.IsEmpty;

    /// <summary>
    /// Any exception escaping ProcessInternal restarts it; only a normal return, when disposing,
    /// ends the thread.
    /// </summary>
    private void Process()
    {
        while (true)
            try
            {
                ProcessInternal();
                // Exited normally -- we're either finished or being disposed of
                break;
            }
            catch
            {
            }
    }

    private void ProcessInternal()
    {
        // Pairs each OnStartProcessing with one OnFinishProcessing per busy stretch.
        var didIndicateProcessing = false;

        void processNext()
        {
            Job job = null;
            try
            {
                // Example: the priority head is due in 50 ms, so it is rotated away and the normal
                // head runs instead.
                _priorityQueue.TryPeek(out var next);
                if (next == null || HandleCancelledOrNotReady(next))
                    _queue.TryPeek(out next);
                // Nothing runnable yet; the outer loop calls again immediately while any job
                // remains, re-checking not-due jobs on each pass.
                if (next == null || HandleCancelledOrNotReady(next))
                    return;
                job = next;
                if (!didIndicateProcessing)
                {
                    didIndicateProcessing = true;
                    OnStartProcessing?.Invoke();
                }
                job.Run(this);
            }
            catch (Exception ex)
            {
                // If OnException is null the error is swallowed here; if it throws, the finally
                // still dequeues before Process restarts the loop.
                if (OnException != null)
                    OnException(ex);
            }
            finally
            {
                // Removes the head only after running, relying on the worker thread being the only
                // one that dequeues.
                if (job != null)
                {
                    (job.IsPriority ? _priorityQueue : _queue).TryDequeue(out _);
                }
            }
        }
        while (!_isDisposing)
        {
            if (HasJobs)
            {
                processNext();
                continue;
            }
            // Peek, queue, then dequeue keeps each idle action visible in some queue the whole
            // time, which IsBusy relies on.
            while (!_pendingActionQueue.IsEmpty)
            {
                _pendingActionQueue.TryPeek(out var pendingAction);
                Queue(pendingAction);
                _pendingActionQueue.TryDequeue(out pendingAction);
            }
            if (!HasJobs)
            {
                // Exceptions from the finish callback are ignored so the thread still goes to
                // sleep.
                if (didIndicateProcessing)
                {
                    didIndicateProcessing = false;
                    try
                    {
                        OnFinishProcessing?.Invoke();
                    }
                    catch
                    {
                        // ignored
                    }
                }
                _isWorking = false;
                _workSignal.Wait();
                _isWorking = true;
                _workSignal.Reset();
            }
        }
    }

    /// <summary>
    /// Assumes the job is the head of its queue, since TryDequeue removes the head. Returns true
    /// when the head was dropped or rotated, false when it can run.
    /// </summary>
    private bool HandleCancelledOrNotReady(Job job)
    {
        var queue = job.IsPriority ? _priorityQueue : _queue;
        if (job.IsCancelled)
        {
            queue.TryDequeue(out _);
            return true;
        }
        if (!job.IsReadyToRun)
        {
            // Move the job to the back of its queue until it is ready
            queue.Enqueue(job);
            // Enqueue first, then dequeue: a lone delayed job goes [A] → [A, A] → [A], so HasJobs
            // never drops to false mid-rotation.
            queue.TryDequeue(out _);
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        // Does not join the thread or clear queued jobs; the loop exits at its next check.
        _isDisposing = true;
        OnStartProcessing = null;
        OnFinishProcessing = null;
        OnException = null;
        _workSignal.Set();
    }

    private class Job : IDisposable
    {
        public bool IsPriority { get; private set; }
        private readonly DateTime _runAt;
        private CancellationTokenSource _cancellationSource;
        private CancellationToken? _cancellationToken;

        public Job(Action action, int delayMs, bool isPriority = false)
        {
            Action = action;
            IsPriority = isPriority;
            // Zero delay maps to DateTime.MinValue, which is always due. Otherwise the run time is
            // absolute UTC: scheduled at time t with 100 ms, it is ready from t + 100 ms.
            _runAt = delayMs == 0 ? DateTime.MinValue : CoreTime.UtcNow.AddMilliseconds(delayMs);
        }

        public Action Action { get; private set; }

        public CancellationTokenSource EnableCancellation()
        {
            _cancellationSource = new CancellationTokenSource();
            _cancellationToken = _cancellationSource.Token;
            return _cancellationSource;
        }

        public bool IsCancelled => _cancellationToken?.IsCancellationRequested == true;

        public bool IsReadyToRun => !IsCancelled && CoreTime.UtcNow >= _runAt;

        public void Run(BackgroundWorker worker)
        {
            try
            {
                Action?.Invoke();
            }
            catch (Exception)
            {
                // An exception thrown after cancellation was requested is dropped; any other is
                // rethrown to processNext.
                if (_cancellationToken?.IsCancellationRequested == true)
                    return;
                throw;
            }
        }

        public void Dispose()
        {
            Action = null;
        }
    }
}
