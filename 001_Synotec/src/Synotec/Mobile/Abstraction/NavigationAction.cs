/*
 * Ties a navigation request to its presenter and result callback; Exit disposes the presenter and
 * clears all three.
 */
using Synotec.Common;
using Synotec.Mobile.Presenters;

namespace Synotec.Mobile.Abstraction
{
	public class NavigationAction
	{
		public NavigateRequest Request { get; set; }
		public MethodResultCallback ResultCallback { get; set; }
		public IPagePresenter Presenter { get; set; }

		public void Exit()
		{
			Presenter?.Dispose();
			Presenter = null;
			Request = null;
			ResultCallback = null;
		}
	}
}
