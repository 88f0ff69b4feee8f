/*
 * Collects UI work requested from any thread into a pending frame and replays it in batches on one
 * background thread, then hands each batch to the page's UI thread. Callers add regens, layout
 * requests, property setters and native calls under _nextFrameLock and set _workSignal. The loop
 * swaps in a fresh frame and calculates layout off the UI thread when needed. It then queues
 * RunUIWork and resets _runSignal, so no further frame is taken until that UI work finishes. A
 * frame whose page MutationId changed meanwhile, or whose work failed, is merged back into the
 * pending frame and retried.
 */
using Synotec.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using static Synotec.Common.Utils.SharedUtils;

namespace Synotec.Mobile.UI
{
  public class NativeUIBatcher : IDisposable
  {
    public static int FRAME_INTERVAL_MS = 100;
    /// <summary>
    /// The single shared instance creates its thread here but does not start it until SetPage
    /// receives a different page.
    /// </summary>
    public static readonly NativeUIBatcher Instance = new();

    private NativeUIBatcher()
    {
      Name = nameof(NativeUIBatcher);
      _nextFrame = new Frame();
      _thread = new Thread(RunBatches) { Name = Name, IsBackground = true };
      ThreadId = _thread.ManagedThreadId;
    }

    #region Queue/QueueUI/Dispose

    public void SetPage(VPage page)
    {
      lock (_nextFrameLock)
      {
        if (ReferenceEquals(_page, page))
          return;

        _page = page;
      }

      // The loop starts on a page change; a repeat call with the same page has already returned
      // above.
      if (!_thread.IsAlive && !_isDisposing)
        _thread.Start();
    }

    public string Name { get; private set; }
    public int ThreadId { get; private set; }
    /// <summary>
    /// True while work is pending, the work signal has not yet been consumed, or the loop is
    /// between waking and finishing a frame.
    /// </summary>
    public bool IsBusy => _nextFrame?.HasWork == true || _workSignal.IsSet || _isWorking;
    public bool IsPaused => !_runSignal.IsSet;

    public void QueueRegen(VLayout item)
    {
      lock (_nextFrameLock)
        _nextFrame.AddRegen(item);
      
      _workSignal.Set();
    }

    /// <summary>
    /// A null item falls back to the current page, but the frame only counts layout requests and
    /// keeps neither the item nor the caller.
    /// </summary>
    public void QueueLayout(IFlexItem item, [CallerMemberName] string caller = null, bool viewportOnly = false)
    {
      lock (_nextFrameLock)
        _nextFrame.AddLayout(item ?? _page, caller, viewportOnly);
      
      _workSignal.Set();
    }

    public void QueueCall(VVisualElement item, object[] parameters, string method)
    {
      lock (_nextFrameLock)
        _nextFrame.AddNativeCall(item, parameters, method);

      _workSignal.Set();
    }

    public void QueueSetter(VVisualElement item, string forProperty)
    {
      lock (_nextFrameLock)
        _nextFrame.AddSetter(item, forProperty);

      _workSignal.Set();
    }

    /// <summary>
    /// Pause blocks the loop at its next _runSignal wait; ProcessFrame also resets this signal
    /// itself while UI work is queued.
    /// </summary>
    public void Resume() => _runSignal.Set();
    public void Pause()=>  _runSignal.Reset();

    private void RunBatches()
    {
      var frameTimer = new Stopwatch();

      while (!_isDisposing)
      {
        // Until a page with a context is set, the loop polls once per frame interval without
        // touching the queue.
        if (_page?.Context is null)
        {
          SleepTillNextFrame(0, false);
          continue;
        }

        // Blocks while paused or while the previous frame's RunUIWork has not yet released the
        // signal.
        _runSignal.Wait();
        var frame = _nextFrame;
        lock (_nextFrameLock)
          _nextFrame = new Frame();

        if (!frame.HasWork)
        {
          _isWorking = false;
          // An empty frame parks the thread until a Queue method or Dispose sets _workSignal; the
          // reset after waking makes the next empty frame block again.
          _workSignal.Wait();
          _isWorking = true;
          _workSignal.Reset();
          continue;
        }

        //When setters are in the mix, lower other frame work to buy time for upcoming setter work on next frame
        var extraMs = frame.Setters.Count > 0 ? (FRAME_INTERVAL_MS - 20) : 0;
        // Example with FRAME_INTERVAL_MS 100 and 30 ms of processing: without setters, elapsed is
        // 30 and the loop sleeps 70 ms. With setters, elapsed becomes max(30, 80) = 80 and it
        // sleeps only 20 ms.
        frameTimer.Restart();
        ProcessFrame(frame);
        frameTimer.Stop();
        
        var elapsed = Math.Max((int)frameTimer.ElapsedMilliseconds, extraMs);
        SleepTillNextFrame(elapsed, elapsed == extraMs);
      }

      // Reached after Dispose; whatever is still pending is dropped.
      _nextFrame.Dispose();
      _nextFrame = null;
      _page = null;
    }

    private void ProcessFrame(Frame frame)
    {
      try
      {
        // The page's current MutationId is stamped on the frame so later IsSyncedOrThrow checks
        // detect a page that changed while the frame was in flight. When setters are present,
        // regens, layout counts and native calls move into the pending frame, and only the setters
        // go to the UI thread now.
        frame.MutationId = _page.MutationId;
        //Frame has regens, ignore setters and check for layouts
        if (frame.LayoutRequired && frame.Setters.Count == 0 && frame.IsSyncedOrThrow(_page))
        {
          // CalcLayout is called here on the batcher thread; RunUIWork later calls ApplyLayout on
          // the UI thread.
          _page?.CalcLayout(frame.IsViewPortOnly, true);
        }
        //Frame has setters, just run those in the next frame
        else if (frame.Setters.Count > 0 && frame.IsSyncedOrThrow(_page))
          lock (_nextFrameLock)
            frame.DeferTo(_nextFrame);
      }
      catch (Exception ex) when (ex is UIHasMutatedException or NullReferenceException)
      {
        // On a mutation or null reference, the whole frame, setters included, is merged back for
        // the next loop and nothing is dispatched.
        lock (_nextFrameLock)
          frame.DeferTo(_nextFrame, true);

        frame.Dispose();
        return;
      }

      try
      {
        // The signal is reset before queueing, so the loop waits until RunUIWork's finally sets
        // it. If queueing throws, the catch merges the frame back and sets the signal again so the
        // loop does not stay blocked.
        _runSignal.Reset();
        _page.Context.QueueOnUiThread(() => RunUIWork(frame));
      }
      catch
      {
        lock (_nextFrameLock)
          frame.DeferTo(_nextFrame, true);

        _runSignal.Set();
      }
    }

    /// <summary>
    /// Holds one batch of work. Layout requests are only counted, regens are kept as a queue,
    /// setters as property names per element, and native calls as an ordered list per element.
    /// </summary>
    private class Frame : IDisposable
    {
      /// <summary>
      /// A regen request alone also makes this true, so it triggers CalcLayout and ApplyLayout.
      /// </summary>
      public bool LayoutRequired => Math.Max(_regenRequests, _layoutRequests) > 0;
      public Queue<VLayout> Regens { get; private set; } = new();
      public Dictionary<VVisualElement, HashSet<string>> Setters { get; private set; } = new();
      public Dictionary<VVisualElement, List<CallInfo>> NativeCalls { get; private set; } = new();
      /// <summary>
      /// Example: three layout requests that are all viewport-only, with no regens, give true; one
      /// regen or one full layout request gives false.
      /// </summary>
      public bool IsViewPortOnly => _regenRequests == 0 && _layoutRequests == _viewPortOnlyRequests && _layoutRequests > 0;
      public bool HasWork => Setters.HasValues() || LayoutRequired || NativeCalls.HasValues() || Regens.HasValues();

      private int _layoutRequests;
      private int _viewPortOnlyRequests;
      private int _regenRequests;
      private bool _disposed;
      private int _setterRequests;
      private int _nativeCallRequests;
      public int MutationId { get; set; }

      /// <summary>
      /// Throws UIHasMutatedException when root is null or its MutationId differs; every caller
      /// catches it and defers the frame.
      /// </summary>
      public bool IsSyncedOrThrow(VRootLayout root)
      {
        if (root?.MutationId != MutationId)
          throw new UIHasMutatedException();

        return true;
      }

      /// <summary>
      /// Merges this frame's work into nextFrame while keeping this frame's items ahead of newer
      /// ones. nextFrame's regens and native calls are appended to this frame's collections, which
      /// then replace nextFrame's. Setters move only when includeSetters is true; otherwise they
      /// stay here for the caller to run.
      /// </summary>
      public void DeferTo(Frame nextFrame, bool includeSetters = false)
      {
        nextFrame._layoutRequests += _layoutRequests;
        nextFrame._viewPortOnlyRequests += _viewPortOnlyRequests;
        nextFrame._regenRequests += _regenRequests;
        _regenRequests = _layoutRequests = _viewPortOnlyRequests = 0;

        while (nextFrame.Regens.HasValues())
          AddRegen(nextFrame.Regens.Dequeue());

        nextFrame.Regens = Regens;
        Regens = new();

        foreach (var storedCall in nextFrame.NativeCalls)
        foreach (var call in storedCall.Value)
          AddNativeCall(storedCall.Key, call.Parameters, call.Method);

        nextFrame.NativeCalls.Clear();
        nextFrame.NativeCalls = NativeCalls;
        NativeCalls = new();
        if (!includeSetters)
          return;

        // Setters go through AddSetter, whose per-element set keeps a property that is already
        // pending only once.
        foreach (var storedSetter in Setters)
        foreach (var setterProp in storedSetter.Value)
          nextFrame.AddSetter(storedSetter.Key, setterProp);

        Setters.Clear();
      }
      
      public void AddSetter(VVisualElement item, string forProperty)
      {
        _setterRequests++;    
        if (!Setters.ContainsKey(item))
          Setters[item] = new() { forProperty };
        else
          Setters[item].Add(forProperty);
      }

      public void AddRegen(VLayout item)
      {
        _regenRequests++;
        // An item already queued, or a descendant of a queued item, is not queued again, but the
        // request still counts toward LayoutRequired.
        if (Regens.Contains(item) || Regens.Any(r => item.IsDescendedFrom(r)))
          return;

        Regens.Enqueue(item);
      }

      public void AddLayout(IFlexItem item, string caller, bool viewportOnly)
      {
        _layoutRequests++;
        if (viewportOnly)
          _viewPortOnlyRequests++;
      }

      public void AddNativeCall(VVisualElement item, object[] parameters, string method)
      {
        _nativeCallRequests++;
        var call = new CallInfo
        {
          Method = method,
          Parameters = parameters,
        };
        if (!NativeCalls.ContainsKey(item))
          NativeCalls[item] = [call];
        else
          NativeCalls[item].Add(call);
      }

      public override string ToString()
      {
        return $"Layouts: {_layoutRequests}, Regens: {_regenRequests}, NativeCalls:{_nativeCallRequests}, Setters: {_setterRequests}, ViewPortOnly: {_viewPortOnlyRequests == _layoutRequests}";
      }

      protected void Dispose(bool disposing)
      {
        if (_disposed)
          return;

        if (disposing)
        {
          // Dispose managed state (managed objects)
          Regens?.Clear();
          NativeCalls?.Clear();
          Setters?.Clear();
        }

        _disposed = true;
      }

      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
    }

    private bool _isDisposing;
    private bool _isSleeping;
    private readonly ManualResetEventSlim _workSignal = new(false);
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _runSignal = new(true);
    private readonly object _nextFrameLock = new();
    private Frame _nextFrame;
    private VPage _page;
    private bool _isWorking;

    /// <summary>
    /// Per-thread marker set only while RunUIWork runs, so IsCallerOfUIThread is true for code
    /// called from inside a batch on that thread.
    /// </summary>
    [ThreadStatic] public static int? _callingBatcherId = null;

    public class CallInfo
    {
      public string Method;
      public object[] Parameters;
    }
    
    public bool IsCallerOfUIThread => _callingBatcherId == ThreadId;
    
    /// <summary>
    /// Runs on the UI thread in a fixed order: regens, ApplyLayout, setters, then native calls. The
    /// mutation id is re-checked before each step, so a page change midway defers the frame.
    /// </summary>
    private void RunUIWork(Frame frame)
    {
      try
      {

        if (_page == null)
          return;

        _callingBatcherId = ThreadId;
        if (frame.Regens.HasValues() && frame.IsSyncedOrThrow(_page))
          _page?.RunRegens(frame.Regens);

        if (frame.LayoutRequired && frame.IsSyncedOrThrow(_page))
          _page?.ApplyLayout();

        if (frame.Setters.HasValues() && frame.IsSyncedOrThrow(_page))
          _page?.RunSetters(frame.Setters);

        if (frame.NativeCalls.HasValues() && frame.IsSyncedOrThrow(_page))
          _page?.RunNativeCalls(frame.NativeCalls);
      }
      catch (Exception ex) when (ex.GetType().In([typeof(UIHasMutatedException), typeof(NullReferenceException), typeof(InvalidOperationException)]))
      {
        // Mutations, null references and invalid operations merge the frame back, setters
        // included, for another attempt.
        lock (_nextFrameLock)
          frame.DeferTo(_nextFrame, true);
      }
      catch (Exception ex) when (typeof(NRosa.Xpath.XPathException).In(ex.GetType(), ex.InnerException?.GetType()))
      {
        // An XPathException wrapped one level deep is unwrapped so that its own message is shown.
        if (ex.InnerException?.GetType() == typeof(NRosa.Xpath.XPathException))
          ex = ex.InnerException;

        AppConfig.Navigation.CurrentPresenter.ShowCriticalError(ex.Message, ex);
      }
      catch (Exception ex)
      {
        AppConfig.Logger.Error("RunUIWork.Critical", ex);
      }
      finally
      {
        _callingBatcherId = null;
        // This runs on every path, so the loop is released whether the work finished, was deferred
        // or failed.
        _runSignal.Set();
        frame.Dispose();
      }
    }

    private void SleepTillNextFrame(int elapsedMs, bool isAccelerated)
    {
      // Example: with an interval of 100 and 120 ms elapsed, delayMs is -20, so there is no sleep.
      var delayMs = FRAME_INTERVAL_MS - elapsedMs;
      if (delayMs > 0)
        Thread.Sleep(delayMs);
    }

    public void Dispose()
    {
      // Setting _workSignal wakes a loop parked on an empty frame so it can see the flag and exit.
      _isDisposing = true;
      _workSignal.Set();
    }

    #endregion Queue/QueueUI/RunBatches
  }

  public class UIThreadCallNotFromBatcher : Exception
  {
  }
}
