/*
 * Lets navigation and the platform activities drive a screen presenter: they initialise it with
 * its parameters, forward lifecycle and back events, pass in app links, and ask it to show busy
 * states, alerts and critical errors.
 */
using System;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.UI;

namespace Synotec.Mobile.Presenters
{
	/// <summary>
	/// A screen's presenter as navigation and the platform activities see it.
	/// </summary>
	public interface IPagePresenter : IDisposable
	{
		VPage VPage { get; }
		IContext Context { get; set; }
		string Title { get; }
		bool IsFromRedirect { get; set; }
		IPagePresenter PrevPresenter { get; set; }
		BackgroundWorker BgWorker { get; }
		bool IsBusy { get; }

		void Initialise(object[] parameters, bool reload = false);
		void OnResume();
		void SetPageDimensions();
		void OnBackPressed();
		bool OnIncomingAppLink(string url);
		void SetBusy(bool isBusy, string busyMessage = "", bool forceUpdate = false, bool canBeUserCancelled = false, int lockId = 0);
		void AppendBusy(string appendMessage);
		void ShowAlert(string alertMessage);
		void ShowCriticalError(string message, Exception e = null);
	}
}
