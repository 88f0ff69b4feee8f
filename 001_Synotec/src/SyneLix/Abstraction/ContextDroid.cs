/*
 * Wraps an Android Activity as an IContext, giving callers the activity as a plain object and a
 * way to run actions on its UI thread.
 */
using Synotec.Mobile.Abstraction;
using Android.App;
using System;

namespace SyneLix.Abstraction
{
  public class ContextDroid : IContext, IDisposable
  {
    private Activity _context;

    public ContextDroid( Activity context )
    {
      _context = context;
    }

    public object Context
    {
      get { return _context; }
    }

    public void QueueOnUiThread(Action action )
    {
      _context.RunOnUiThread( action );
    }

    public void Dispose()
    {
      // Clearing the reference means QueueOnUiThread must not be called after Dispose.
      _context = null;
    }

  }
}
