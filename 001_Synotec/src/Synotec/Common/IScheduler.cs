/*
 * A worker builds a scheduler around an action and a default delay in milliseconds. Callers then
 * schedule it with an optional, nullable delay or cancel it.
 */
using ServiceStack;
using System;
using System.Timers;

namespace Synotec.Common
{    
    public interface IScheduler
    {
        public void Schedule(int? delayMs = null);
        public void Cancel();
    }

    public interface IWorker
    {
        public IScheduler GetScheduler(Action action, int defaultDelayMs);
    }
}
