using System;

namespace Synotec.Mobile.Abstraction
{
	/// <summary>
	/// The platform screen a presenter is shown in, seen from shared code: the native object and
	/// its UI thread.
	/// </summary>
	public interface IContext
	{
		object Context { get; }
		void QueueOnUiThread(Action action);
	}
}
