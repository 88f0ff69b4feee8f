// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.StandIn
{
    /// <summary>
    /// The app's main (UI) thread: one queue that RunOnUiThread, View.Post/PostDelayed, Handler.Post/PostDelayed
    /// and the main thread's SynchronizationContext (async continuations) feed, and that the host pumps.
    /// The thread that calls <see cref="Attach"/> (or first pumps) is the UI thread from then on.
    /// </summary>
    public static class MainThread
    {
        sealed class Item
        {
            public long Due;
            public long Seq;
            public Action Action;
            public object Token;
        }

        static readonly object gate = new object();
        static readonly List<Item> items = new List<Item>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long seq;
        static Thread thread;

        /// <summary>Milliseconds since the process started (the uptime clock PostDelayed counts in).</summary>
        public static long UptimeMillis => clock.ElapsedMilliseconds;

        /// <summary>The UI thread, once attached.</summary>
        public static Thread Thread => thread;

        /// <summary>True on the UI thread.</summary>
        public static bool IsMainThread => thread != null && thread == System.Threading.Thread.CurrentThread;

        /// <summary>Makes the calling thread the UI thread and installs the main-thread SynchronizationContext on it.</summary>
        public static void Attach()
        {
            thread = System.Threading.Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(SyncContext.Instance);
        }

        /// <summary>Queues an action to run on the UI thread.</summary>
        public static void Post(Action action, object token = null)
        {
            PostDelayed(action, 0, token);
        }

        /// <summary>Queues an action to run on the UI thread after a delay in milliseconds.</summary>
        public static void PostDelayed(Action action, long delayMillis, object token = null)
        {
            if (action == null)
                return;
            lock (gate)
            {
                items.Add(new Item { Due = UptimeMillis + Math.Max(0, delayMillis), Seq = ++seq, Action = action, Token = token });
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Runs the action now when on the UI thread, else queues it.</summary>
        public static void RunOrPost(Action action)
        {
            if (IsMainThread)
                action();
            else
                Post(action);
        }

        /// <summary>Drops queued actions posted with this token (and this action, when given).</summary>
        public static void RemoveCallbacks(object token, Action action = null)
        {
            lock (gate)
                items.RemoveAll(i => (token == null || Equals(i.Token, token)) && (action == null || i.Action == action));
        }

        /// <summary>Number of queued actions, due or not.</summary>
        public static int Pending
        {
            get
            {
                lock (gate)
                    return items.Count;
            }
        }

        /// <summary>Milliseconds until the next queued action is due (0 when one is due now), or -1 when the queue is empty.</summary>
        public static long NextDueIn
        {
            get
            {
                lock (gate)
                {
                    if (items.Count == 0)
                        return -1;
                    long min = long.MaxValue;
                    foreach (var i in items)
                        min = Math.Min(min, i.Due);
                    return Math.Max(0, min - UptimeMillis);
                }
            }
        }

        /// <summary>
        /// Runs every queued action that is due, in order, including the ones queued meanwhile that are due.
        /// Returns how many ran. An exception from an action is offered to AndroidEnvironment.UnhandledExceptionRaiser
        /// and, unless handled there, thrown out of Pump (the app "crashes"); the rest stays queued.
        /// </summary>
        public static int Pump()
        {
            if (thread == null)
                Attach();
            else if (!IsMainThread)
                throw new InvalidOperationException("MainThread.Pump must be called on the UI thread (the thread that called MainThread.Attach).");
            int ran = 0;
            while (TryTakeDue(out var item))
            {
                ran++;
                Run(item.Action);
            }
            return ran;
        }

        /// <summary>
        /// Pumps until the queue holds nothing that falls due within <paramref name="maxWaitMillis"/> from now
        /// (0: only what is due now), waiting for delayed actions inside that window. Returns how many ran.
        /// </summary>
        public static int RunUntilIdle(int maxWaitMillis = 0)
        {
            int ran = 0;
            while (true)
            {
                ran += Pump();
                var next = NextDueIn;
                if (next < 0 || next > maxWaitMillis)
                    return ran;
                if (next > 0)
                    lock (gate)
                        Monitor.Wait(gate, (int)next);
            }
        }

        /// <summary>Keeps pumping for the given time, running actions as they fall due or arrive. Returns how many ran.</summary>
        public static int RunFor(int millis)
        {
            int ran = 0;
            var until = UptimeMillis + millis;
            while (true)
            {
                ran += Pump();
                var left = until - UptimeMillis;
                if (left <= 0)
                    return ran;
                lock (gate)
                {
                    var next = NextDueLocked();
                    var wait = next < 0 ? left : Math.Min(left, next - UptimeMillis);
                    if (wait > 0)
                        Monitor.Wait(gate, (int)wait);
                }
            }
        }

        /// <summary>Empties the queue (for a host that starts over).</summary>
        public static void Clear()
        {
            lock (gate)
                items.Clear();
        }

        static long NextDueLocked()
        {
            if (items.Count == 0)
                return -1;
            long min = long.MaxValue;
            foreach (var i in items)
                min = Math.Min(min, i.Due);
            return min;
        }

        static bool TryTakeDue(out Item item)
        {
            lock (gate)
            {
                item = null;
                var now = UptimeMillis;
                foreach (var i in items)
                    if (i.Due <= now && (item == null || i.Due < item.Due || (i.Due == item.Due && i.Seq < item.Seq)))
                        item = i;
                if (item != null)
                    items.Remove(item);
                return item != null;
            }
        }

        static void Run(Action action)
        {
            var saved = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(SyncContext.Instance);
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (!Android.Runtime.AndroidEnvironment.RaiseUnhandled(e))
                    throw;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(saved);
            }
        }

        /// <summary>The UI thread's SynchronizationContext: posts into the queue, like Android's main looper.</summary>
        sealed class SyncContext : SynchronizationContext
        {
            public static readonly SyncContext Instance = new SyncContext();

            public override void Post(SendOrPostCallback d, object state)
            {
                MainThread.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    Exception error = null;
                    MainThread.Post(() =>
                    {
                        try { d(state); }
                        catch (Exception e) { error = e; }
                        finally { done.Set(); }
                    });
                    done.Wait();
                    if (error != null)
                        throw error;
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
