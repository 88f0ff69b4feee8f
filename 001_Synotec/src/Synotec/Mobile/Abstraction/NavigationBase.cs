using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Pages;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;

namespace Synotec.Mobile.Abstraction
{
	/// <summary>
	/// The platform-free part of navigation: it makes the presenter for each AppView from the
	/// ViewMappings table, keeps the back stack and pending redirects, and leaves showing a
	/// presenter, closing it and handing off to device apps to the platform.
	/// </summary>
	public abstract class NavigationBase
	{
		/// <summary>
		/// The app's screens: AppView to presenter and page. The Ext* views are device apps and
		/// the login screen has no AppView.
		/// </summary>
		public static readonly List<ViewMapping> ViewMappings = new List<ViewMapping>
		{
			new ViewMapping { AppView = AppView.IconBoard, PresenterType = typeof(IconBoardPR), ViewType = typeof(IconBoardVPage) },
			new ViewMapping { AppView = AppView.Listing, PresenterType = typeof(ListingPR), ViewType = typeof(ListingVPage) },
			new ViewMapping { AppView = AppView.Detail, PresenterType = typeof(DetailPR), ViewType = typeof(DetailVPage) },
			new ViewMapping { AppView = AppView.Mapping, PresenterType = typeof(MappingPR), ViewType = typeof(MappingVPage) },
			new ViewMapping { AppView = AppView.Filter, PresenterType = typeof(FilterPR), ViewType = typeof(FilterVPage) },
			new ViewMapping { AppView = AppView.Form, PresenterType = typeof(FormPR), ViewType = typeof(FormVPage) },
			new ViewMapping { AppView = AppView.FormEntryPrint, PresenterType = typeof(FormEntryPrintPR), ViewType = typeof(FormEntryPrintVPage) },
			new ViewMapping { AppView = AppView.SavedEntries, PresenterType = typeof(SavedEntriesPR), ViewType = typeof(SavedEntriesVPage) },
			new ViewMapping { AppView = AppView.History, PresenterType = typeof(HistoryPR), ViewType = typeof(HistoryVPage) },
			new ViewMapping { AppView = AppView.Tasks, PresenterType = typeof(TasksPR), ViewType = typeof(TasksVPage) },
			new ViewMapping { AppView = AppView.TaskDetail, PresenterType = typeof(TaskDetailsPR), ViewType = typeof(TaskDetailsVPage) },
			new ViewMapping { AppView = AppView.TaskFiles, PresenterType = typeof(TaskFilesPR), ViewType = typeof(TaskFilesVPage) },
			new ViewMapping { AppView = AppView.Settings, PresenterType = typeof(SettingsPR), ViewType = typeof(SettingsVPage) },
			new ViewMapping { AppView = AppView.WebDisplay, PresenterType = typeof(WebDisplayPR), ViewType = typeof(WebDisplayVPage) },
			new ViewMapping { AppView = AppView.MapDisplay, PresenterType = typeof(MapDisplayPR), ViewType = typeof(MapDisplayVPage) },
			new ViewMapping { AppView = AppView.MapCapture, PresenterType = typeof(MapCapturePR), ViewType = typeof(MapCaptureVPage) },
			new ViewMapping { AppView = AppView.ImageCapture, PresenterType = typeof(ImageCapturePR), ViewType = typeof(ImageCaptureVPage) },
			new ViewMapping { AppView = AppView.ImageCropDisplay, PresenterType = typeof(ImageCropPR), ViewType = typeof(ImageCropVPage) },
			new ViewMapping { AppView = AppView.ImageDisplay, PresenterType = typeof(ImageDisplayPR), ViewType = typeof(ImageDisplayVPage) },
			new ViewMapping { AppView = AppView.SketchCapture, PresenterType = typeof(SketchPR), ViewType = typeof(SketchVPage) },
			new ViewMapping { AppView = AppView.BarcodeCapture, PresenterType = typeof(BarcodeCapturePR), ViewType = typeof(BarcodeCaptureVPage) },
		};

		readonly List<NavigationAction> _backStack = new List<NavigationAction>();
		readonly Queue<NavigateRequest> _redirects = new Queue<NavigateRequest>();
		DateTime _lastActivityUtc = CoreTime.UtcNow;
		string _logOutMessage;

		/// <summary>
		/// The platform screen in front (an activity on Android).
		/// </summary>
		public object CurrentView { get; set; }
		public IPagePresenter CurrentPresenter => _backStack.LastOrDefault()?.Presenter;
		public VPage CurrentVView => CurrentPresenter?.VPage;
		public bool IsWaitingOnExternalResult { get; set; }
		public bool HasRedirects => _redirects.Count > 0;

		/// <summary>
		/// Shows the presenter, which is already CurrentPresenter. With clearBackStack the screens
		/// behind it are closed.
		/// </summary>
		protected abstract void ShowPresenter(IPagePresenter presenter, bool clearBackStack, bool animated);
		/// <summary>
		/// Closes the screen of a presenter that has left the back stack.
		/// </summary>
		protected abstract void ClosePresenter(IPagePresenter presenter);
		/// <summary>
		/// Hands an Ext* view to a device app; false when no app can take it.
		/// </summary>
		protected abstract bool StartExternal(NavigateRequest request);
		protected abstract void QueueOnUiThread(Action action);
		public abstract void LaunchAppForReturn(string url);

		public static bool IsExternal(AppView appView) => appView == AppView.Gallery || appView.ToString().StartsWith("Ext");

		/// <summary>
		/// The first screen: login, which opens the start screen itself once a user is signed in.
		/// </summary>
		public void Start(object[] launchParams)
		{
			ShowRoot(new LoginPR(), launchParams);
		}

		public void Navigate(NavigateRequest request, MethodResultCallback resultCallback = null, bool clearBackStack = false, bool animated = true)
		{
			if (request == null)
				return;
			var result = new MethodResult();
			try
			{
				if (IsExternal(request.AppView))
				{
					IsWaitingOnExternalResult = StartExternal(request);
					result.Failed = !IsWaitingOnExternalResult;
				}
				else
				{
					var mapping = ViewMappings.FirstOrDefault(m => m.AppView == request.AppView);
					if (mapping == null)
						throw new NotSupportedException("No screen for " + request.AppView);
					var presenter = (IPagePresenter)Activator.CreateInstance(mapping.PresenterType);
					presenter.PrevPresenter = CurrentPresenter;
					presenter.Initialise(request.Parameters);
					Push(new NavigationAction { Request = request, ResultCallback = resultCallback, Presenter = presenter }, clearBackStack, animated);
				}
			}
			catch (Exception e)
			{
				AppConfig.Logger.Error("Navigate " + request.AppView, e);
				result.Failed = true;
			}
			resultCallback?.Invoke(result);
		}

		/// <summary>
		/// Runs a designed button or row interaction. The callback gets null when it ran, or the
		/// message to show when it could not.
		/// </summary>
		public void NavigateInteractionAsync(ScreenDesignInteraction interaction, string title, Action<string> callback)
		{
			switch (interaction?.InteractionType)
			{
				case InteractionType.ForceSync:
					CurrentPresenter?.SetBusy(true, AppStrings.Current.CheckingForUpdates);
					TransferWorker.CheckForUpdates(() => QueueOnUiThread(() =>
					{
						CurrentPresenter?.SetBusy(false);
						callback?.Invoke(null);
					}), forceCheck: true);
					return;
				case InteractionType.RefreshScreen:
					(CurrentPresenter as IScreenPresenter)?.Reload(false, true);
					callback?.Invoke(null);
					return;
				case InteractionType.ExitAllScreens:
					QueueOnUiThread(() =>
					{
						while (_backStack.Count > 1)
							Pop();
						callback?.Invoke(null);
					});
					return;
			}
			var request = NavigateRequest.NavigateInteraction(interaction, title, out var error);
			if (error.HasValue())
			{
				callback?.Invoke(error);
				return;
			}
			Navigate(request);
			callback?.Invoke(null);
		}

		public void QueueGoBack()
		{
			QueueOnUiThread(() =>
			{
				Pop();
				// A redirect opens once the screen that queued it has gone.
				if (_redirects.Count > 0)
				{
					var redirect = _redirects.Dequeue();
					Navigate(redirect);
					if (CurrentPresenter != null && _backStack.Last().Request == redirect)
						CurrentPresenter.IsFromRedirect = true;
				}
			});
		}

		public void QueueRedirect(NavigateRequest request)
		{
			if (request != null)
				_redirects.Enqueue(request);
		}

		public void OpenFileOrDownload(string filePath, Action<string> callback)
		{
			OpenFileOrDownload(filePath, Guid.Empty, default, callback);
		}

		/// <summary>
		/// Opens the file in a device app, or queues its download; the callback gets the message
		/// to show, empty when the file opened.
		/// </summary>
		public void OpenFileOrDownload(string filePath, Guid relatedId, TransferType type, Action<string> callback)
		{
			var request = NavigateRequest.OpenFileOrDownload(filePath, relatedId, type, out var error);
			Navigate(request);
			callback?.Invoke(error);
		}

		/// <summary>
		/// After sign-in: the user's start screen (the icon board of all screens when none is set)
		/// replaces the login screen, then an incoming link opens on top of it.
		/// </summary>
		public void OpenStartScreen(bool isNewUser, bool runLoginBits, IContext context, object[] incoming)
		{
			_lastActivityUtc = CoreTime.UtcNow;
			void Open()
			{
				var startKey = AppConfig.User.StartScreenKey;
				var request = startKey != Guid.Empty ? NavigateRequest.OpenScreen(startKey, null, out _) : null;
				Navigate(request ?? NavigateRequest.To(AppView.IconBoard, Guid.Empty), null, true);
				// An offline sign-in has not synced yet.
				if (runLoginBits)
					TransferWorker.CheckForUpdates(null, false, true);
				// Notices come through the push service, or by polling where there is none.
				AppConfig.DeviceInfo.EnsurePns();
				if (incoming?.Length > 0)
					HandleIncomingAppLink(incoming[0]?.ToString());
			}
			if (context != null)
				context.QueueOnUiThread(Open);
			else
				Open();
		}

		/// <summary>
		/// A link is first offered to the screen in front (login takes its sign-in return). Else
		/// for a signed-in user the first key in it opens that screen, with the query as the
		/// screen's key value.
		/// </summary>
		public void HandleIncomingAppLink(string url)
		{
			if (!url.HasValue() || CurrentPresenter?.OnIncomingAppLink(url) == true || AppConfig.User == null)
				return;
			var query = url.IndexOf('?');
			var path = query < 0 ? url : url.Substring(0, query);
			var key = path.Split('/', '=', '&').Select(p => Guid.TryParse(p, out var g) ? g : Guid.Empty).FirstOrDefault(g => g != Guid.Empty);
			if (key == Guid.Empty)
				return;
			var request = NavigateRequest.OpenScreen(key, query < 0 ? null : Uri.UnescapeDataString(url.Substring(query + 1)), out var error);
			if (error.HasValue())
				CurrentPresenter?.ShowAlert(error);
			Navigate(request);
		}

		/// <summary>
		/// Signs the user out and shows the login screen, with the message when there is one.
		/// doSend first sends the device events still stored.
		/// </summary>
		public void LogOut(string message = null, bool doSend = false)
		{
			if (AppConfig.User == null)
				return;
			if (doSend)
				WebServiceCaller.SendEventLogs();
			TransferWorker.Stop();
			AppConfig.SetUser(null);
			_redirects.Clear();
			QueueOnUiThread(() =>
			{
				// Shown by CheckSessionExpired as the login screen resumes: its toast shows nothing before.
				_logOutMessage = message;
				ShowRoot(new LoginPR(), Array.Empty<object>());
			});
		}

		/// <summary>
		/// True, after signing the user out, when the provider's session time has passed since
		/// the last check; otherwise the session is refreshed and the message of the last sign-out
		/// shows on the screen now up.
		/// </summary>
		public bool CheckSessionExpired()
		{
			var now = CoreTime.UtcNow;
			var expiryTicks = AppConfig.Provider?.AppSessionExpiryTicks ?? 0;
			var expired = AppConfig.User != null && expiryTicks > 0 && now - _lastActivityUtc > TimeSpan.FromTicks(expiryTicks);
			_lastActivityUtc = now;
			if (expired)
				LogOut(null, true);
			else if (_logOutMessage.HasValue())
				CurrentPresenter?.ShowAlert(_logOutMessage);
			_logOutMessage = null;
			return expired;
		}

		IPagePresenter ShowRoot(IPagePresenter presenter, object[] parameters)
		{
			presenter.Initialise(parameters);
			Push(new NavigationAction { Request = null, Presenter = presenter }, true, false);
			return presenter;
		}

		void Push(NavigationAction action, bool clearBackStack, bool animated)
		{
			var behind = clearBackStack ? _backStack.ToList() : new List<NavigationAction>();
			if (clearBackStack)
				_backStack.Clear();
			_backStack.Add(action);
			ShowPresenter(action.Presenter, clearBackStack, animated);
			foreach (var old in behind)
				old.Exit();
		}

		void Pop()
		{
			var top = _backStack.LastOrDefault();
			if (top == null)
				return;
			_backStack.Remove(top);
			ClosePresenter(top.Presenter);
			top.Exit();
		}
	}
}
