/*
 * Base for page presenters that pairs a model of type M with a view page of type V. It manages the
 * page's busy overlay, toasts, error dialog, nav bar and sync status banner. Initialise runs per
 * load: it creates the background worker, fills the model unless reloading, builds the page and
 * wires the nav buttons. OnResume re-sizes the page and fills the nav bar each time the page
 * returns. SetBusy keeps one overlay per page, with an optional lock id and a counter for parallel
 * callers. While uploads are pending, a one-second timer refreshes the banner count, and Dispose
 * releases the worker, page and timer.
 */
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using Synotec.Common.Utils;
using Synotec.Common.ServiceModel.Screens;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Linq;

namespace Synotec.Mobile.Presenters
{
    public abstract class PagePresenterBase<M, V> : VirtualUI, IPagePresenter where M : class, new() where V : VPage, new()
    {
        // navigation buttons
        protected ScreenDesignButton _navLeft0;
        protected ScreenDesignButton _navLeft1;
        protected ScreenDesignButton _navRight0;
        protected ScreenDesignButton _navRight1;
        string _busyOriginalMessage;
        /// <summary>
        /// Non-zero while a caller holds the overlay with a lock id; calls with other ids can't
        /// change it until it is dismissed or forced.
        /// </summary>
        int _busyLockId;
        /// <summary>
        /// Number of parallel busy callers, changed only under _busyLock.
        /// </summary>
        int _busyCounter;
        readonly object _busyLock = new object();
        protected abstract void InitialiseModel(object[] parameters);
        public M Model { get; protected set; }
        public V Page { get; protected set; }
        public VPage VPage => (VPage)Page;
        public bool IsFromRedirect { get; set; }
        public void Initialise(object[] parameters, bool reload = false)
        {
            InitialiseBgWorker();
            // A reload keeps the model fields from the first load and only rebuilds the page and
            // nav bar.
            if (!reload)
                InitialiseModel(parameters);
            InitialisePage();
            InitialiseNavBar();
            VPage.UpdatePath(null);
        }
        protected virtual void InitialisePage()
        {
            // Each call makes a fresh page of type V, so subclasses call this base before touching
            // Page.
            Page = new V();
            Page.SetBatcher();
            SetPageDimensions();
        }
        public void SetPageDimensions()
        {
            Page.Flex.SetBounds(VirtualUI.D.ScreenWidth, VirtualUI.D.ScreenHeight);
            Page.Flex.Padding = VirtualUI.D.ScreenInsets;
        }
        public void OnPageSizeChanged()
        {
            AppConfig.Recorder?.RecordDeviceInfo();
            SetPageDimensions();
        }
        /// <summary>
        /// All four buttons start hidden, and their taps go to NavBtnTapped as indexes 0 to 3, left
        /// to right. SetNavBar later replaces the handlers of LeftBtn0 and, when force sync is
        /// allowed, LeftBtn1.
        /// </summary>
        protected virtual void InitialiseNavBar()
        {
            VPage.NavBar.LeftBtn0.Visible = false;
            VPage.NavBar.LeftBtn1.Visible = false;
            VPage.NavBar.RightBtn0.Visible = false;
            VPage.NavBar.RightBtn1.Visible = false;
            VPage.NavBar.LeftBtn0.Tapped = () => NavBtnTapped(0);
            VPage.NavBar.LeftBtn1.Tapped = () => NavBtnTapped(1);
            VPage.NavBar.RightBtn0.Tapped = () => NavBtnTapped(2);
            VPage.NavBar.RightBtn1.Tapped = () => NavBtnTapped(3);
            VPage.NavBar.SyncStatusBanner.Tapped = this.SyncStatusBarTapped;
        }
        protected virtual bool CanShowForceSync => true;
        protected virtual void SetNavBar()
        {
            VPage.NavBar.LeftBtn0.Visible = true;
            VPage.NavBar.LeftBtn0.Icon = SystemIcon.Back.ToString();
            VPage.NavBar.LeftBtn0.Tapped = NavBackBtnTapped;
            if (CanShowForceSync)
            {
                VPage.NavBar.LeftBtn1.Visible = true;
                VPage.NavBar.LeftBtn1.Icon = AppConfig.DeviceInfo.LastConnectionIcon;
                // Force sync runs as a navigation interaction. Any non-empty result string is
                // shown as an alert on whichever presenter is current when it completes.
                VPage.NavBar.LeftBtn1.Tapped = () => {
                    var interaction = new ScreenDesignInteraction() { InteractionType = InteractionType.ForceSync };
                    AppConfig.Navigation.NavigateInteractionAsync(interaction, String.Empty, (r) => { if (r.HasValue()) AppConfig.Navigation?.CurrentPresenter?.ShowAlert(r); });
                };
            }
            VPage.NavBar.Title.Text = Title;
            // if there are 2 right-side buttons or 2 left-side buttons, make them both half width:
            if (VPage.NavBar.LeftBtn0.Text.HasValue() || VPage.NavBar.LeftBtn0.Icon.HasValue())
                if (VPage.NavBar.LeftBtn1.Text.HasValue() || VPage.NavBar.LeftBtn1.Icon.HasValue())
                {
                    Page.NavBar.LeftBtn0.Flex.MaxWidth = 0.45f;
                    Page.NavBar.LeftBtn1.Flex.MaxWidth = 0.45f;
                }
            if (VPage.NavBar.RightBtn0.Text.HasValue() || VPage.NavBar.RightBtn0.Icon.HasValue())
                if (VPage.NavBar.RightBtn1.Text.HasValue() || VPage.NavBar.RightBtn1.Icon.HasValue())
                {
                    Page.NavBar.RightBtn0.Flex.MaxWidth = 0.45f;
                    Page.NavBar.RightBtn1.Flex.MaxWidth = 0.45f;
                }
            // Runs on every resume, so the banner is refreshed each time the page returns.
            SetSyncStatusMessage();
        }
        public virtual void OnResume()
        {
            // An expired session returns before the page is re-batched, sized or given its nav
            // bar.
            if (AppConfig.Navigation.CheckSessionExpired()) return;
            Page.SetBatcher();
            SetPageDimensions();
            SetNavBar();


        }
        public Abstraction.IContext Context { get; set; }
        public string Title { get; set; }

        protected virtual void NavBackBtnTapped() {
            AppConfig.Navigation.QueueGoBack();
        }
        protected virtual void NavBtnTapped(int btnIndex) { }
        protected virtual void SyncStatusBarTapped()
        {
            SetBusy(true, T.CheckingForUpdates);
            TransferWorker.CheckForUpdates(() =>
            {
                // Page is null once the presenter is disposed, so a late callback leaves the
                // discarded page alone.
                if (Page != null)
                {
                    SetBusy(false, null);
                    SetSyncStatusMessage();
                    AppConfig.Recorder?.RecordAppState(true);
                    VPage.NavBar.UpdateUI(false);
                }

            }, false, false);

        }
        public bool IsReady { get; set; }
        public bool IsBusy { get; private set; }
        /// <summary>
        /// When forceUpdate or a critical error forces the call, the same-state and lock checks
        /// below are skipped.
        /// </summary>
        public void SetBusy(bool isBusy, string busyMessage = "", bool forceUpdate = false, bool canBeUserCancelled = false, int lockId = 0)
        {
            bool force = forceUpdate || HasCriticalError; // fatal error needs to tear-things-down

            // && binds tighter than ||, so a missing page always returns. A live page returns only
            // when nothing forces the update and neither the state nor the message would change.
            if (!force && IsBusy == isBusy && VPage?.LoadingIndicator.Message == busyMessage || VPage == null) return;
            // Example: SetBusy(true, m, lockId: 5) takes the lock. A later SetBusy(false, null)
            // with lockId 0 is ignored until a call with lockId 5, or a forced call, arrives.
            if (!force && _busyLockId > 0)
            {
                if (_busyLockId != lockId) return;
            }
            _busyLockId = lockId;
            _busyOriginalMessage = busyMessage;
            IsBusy = isBusy;
            if (!IsBusy) // dismiss previous busy, otherwise messages get overlapped.
            {
                _busyLockId = 0;
                VPage.LoadingIndicator.Dismiss();
                return;
            }
            // After a critical error the overlay is never shown, so the error dialog stays on
            // screen.
            if (HasCriticalError) return;
            if (VPage.Dialog.IsShowing)
                VPage.Dialog.Dismiss();
            VPage.LoadingIndicator.Message = busyMessage;
            VPage.LoadingIndicator.Show();
        }

        public void SetBusy(bool isBusy, string busyMessage, bool isParallel)
        {
            if (!isParallel) SetBusy(isBusy, busyMessage);
            int count;
            // Example: two parallel tasks start and the count reaches 2. The first finishes and
            // the count drops to 1, so the overlay stays. The second finishes, the count drops to
            // 0, and the overlay is dismissed.
            lock (_busyLock)
            {
                if (isBusy)
                    _busyCounter++;
                else
                    _busyCounter--;
                count = _busyCounter;
            }
            // Parallel callers show the overlay when busy and hide it only when the count is zero
            // or below.
            if (isBusy || count <= 0) SetBusy(isBusy, busyMessage);
        }

        /// <summary>
        /// Appends to the message given when busy was last set, so repeated calls replace the
        /// suffix instead of stacking it.
        /// </summary>
        public void AppendBusy(string appendMessage)
        {
            if (!IsBusy) return;
            VPage.LoadingIndicator.Message = _busyOriginalMessage + appendMessage;
            VPage.LoadingIndicator.UpdateUI();
        }

        public void ShowAlert(string alertMessage)
        {
            if (VPage.Toast.IsShowing) VPage.Toast.Dismiss();
            VPage.Toast.Message = alertMessage;
            VPage.Toast.BgColor = S.Color_TextValidation;
            VPage.Toast.FontColor = "#FFFFFF";
            VPage.Toast.Duration = 4000;
            VPage.Toast.Show();
        }

        /// <summary>
        /// Unlike ShowAlert and ShowInfoMessage, this doesn't dismiss a toast already showing, and
        /// it flags the toast as a warning.
        /// </summary>
        public void ShowWarning(string warningMessage) {
            VPage.Toast.Message = warningMessage;
            VPage.Toast.BgColor = S.Color_TextWarning;
            VPage.Toast.FontColor = "#3F3F3F";
            VPage.Toast.Duration = 4000;
            VPage.Toast.IsWarning = true;
            VPage.Toast.Show();
        }

        public void ShowInfoMessage(string message, int duration = 3000)
        {
            if (VPage.Toast.IsShowing) VPage.Toast.Dismiss();
            VPage.Toast.Message = message;
            VPage.Toast.BgColor = S.Color_TextDark;
            VPage.Toast.FontColor = "#FFFFFF";
            VPage.Toast.Duration = duration;
            VPage.Toast.Show();
        }

        public IPagePresenter PrevPresenter { get; set; }
        public bool IsExiting { get; set; }
        /// <summary>
        /// IsExiting is already true when the queued go-back is handled.
        /// </summary>
        protected void SetExit()
        {
            IsExiting = true;
            AppConfig.Navigation.QueueGoBack();
        }

        public bool HasCriticalError { get; set; }
        /// <summary>
        /// Logs the exception when one is given, else the message, then shows at most 300
        /// characters of the cleaned message; a 450-character message keeps its first 300.
        /// </summary>
        public void ShowCriticalError(string message, Exception e = null)
        {
            if (e != null)
                AppConfig.Logger.Error(e); 
            else
                AppConfig.Logger.Error(message);
            message = message.StripSynotecMentions();
            message = message.SubstringSafe(0, Math.Min(message.Length, 300));
            // When HasCriticalError is already set, this clear is forced past any lock id.
            SetBusy(false, null);
            ShowCriticalError(message);
        }
        void ShowCriticalError(string message)
        {
            if (VPage.Dialog.IsShowing) VPage.Dialog.Dismiss();
            VPage.Dialog.Title = T.ErrorOccurred;
            VPage.Dialog.Message = message;
            VPage.Dialog.Option1 = T.Ok;
            // Any option on the error dialog leaves the page by going back.
            VPage.Dialog.OptionSelected = o => { AppConfig.Navigation.QueueGoBack(); };
            VPage.Dialog.Show();
        }
        public virtual bool OnIncomingAppLink(string url)
        {
            return false;
        }

        public void OnBackPressed()
        {
            NavBackBtnTapped();
        }

        /// <summary>
        /// Cheap checks come first. The full count runs only when a transfer of one of the three
        /// types exists, or an uploader file is still on disk; otherwise 0 is returned without
        /// counting.
        /// </summary>
        protected int GetPendingUploadsCount()
        {
            if (Transfer.Get(TransferType.FormEntry).Any())
                return GetPendingUploadsCountInner();

            if (Transfer.Get(TransferType.TaskUpdate).Any())
                return GetPendingUploadsCountInner();

            if (Transfer.Get(TransferType.FormEntryFileUp).Any())
                return GetPendingUploadsCountInner();

            var filesStillUploading = FileUploader.GetNextUploadFilePaths();
            // File.GetCreationTimeUtc reports year 1601 for a path that doesn't exist, so only
            // files still present count as uploading.
            if ((filesStillUploading?.Any(p => File.GetCreationTimeUtc(p).Year != 1601) ?? false))
                return GetPendingUploadsCountInner();
            
            return 0;
        }
        int GetPendingUploadsCountInner()
        {
            var filesStillUploading = Transfer.Get(TransferType.FormEntry)?.Count ?? 0;
            var tasksStillUpdating = Transfer.Get(TransferType.TaskUpdate)?.Count ?? 0;
            var awaitingFileUploads = FileUploader.GetPendingUploadFiles()?.Count ?? 0;
            // Only old-style file uploads not yet Complete are counted. Example: 2 form entries, 1
            // task update, 3 pending files and 1 incomplete old upload give 7.
            var awaitingFileUploadsOld = Transfer.Get(TransferType.FormEntryFileUp)?.Where(t => t.TransferStatus != TransferStatus.Complete)?.Count() ?? 0;
            return filesStillUploading + tasksStillUpdating + awaitingFileUploads + awaitingFileUploadsOld;
        }
        public void SetSyncStatusMessage()
        {
            // Offline shows the offline icon and stops polling, zero pending clears the banner,
            // and otherwise the timer takes over the count.
            if (Page.NavBar.SyncStatusBanner.Excluded)
                return;

            try
            {
                if (AppConfig.DeviceInfo.LastConnectionOk == false)
                {
                    SetIconAndMessage(AppStrings.Current.Offline, "Assets/WifiSlashSolid.png");
                    StopMonitoring();
                    return;
                }

                if (GetPendingUploadsCount() == 0)
                {
                    SetIconAndMessage(string.Empty, string.Empty);
                    return;
                }

                // StartMonitoring does nothing when a timer already exists, so repeated resumes
                // don't stack timers.
                StartMonitoring();
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error("ScreenViewModelBase.SetSyncStatusMessage", ex);
                SetIconAndMessage(string.Empty, string.Empty);
                StopMonitoring();
            }
        }

        #region Upload Count (Optimised)

        public void StartMonitoring()
        {
            if (_remainingFilesTimer != null) return; // Already monitoring.

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so CheckFilesRemaining
            // runs off the calling thread.
            _remainingFilesTimer = new Timer
            {
                Interval = 1000, // Check every second.
                AutoReset = true
            };

            _remainingFilesTimer.Elapsed += CheckFilesRemaining;
            _remainingFilesTimer.Start();
        }
        public void StopMonitoring()
        {
            if (_remainingFilesTimer == null)
                return;

            // Unhooking the handler and nulling the field lets a later StartMonitoring build a new
            // timer.
            _remainingFilesTimer.Elapsed -= CheckFilesRemaining;
            _remainingFilesTimer.Stop();
            _remainingFilesTimer.Dispose();
            _remainingFilesTimer = null;
        }

        private void CheckFilesRemaining(object sender, ElapsedEventArgs e)
        {
            try
            {
                int count = GetPendingUploadsCount();

                // At zero only the message text is cleared, the icon path is left as last set, and
                // polling stops.
                if (count == 0)
                {
                    VPage.NavBar.SyncMessage.Text = String.Empty;
                    VPage.NavBar.UpdateUI(false);
                    StopMonitoring();
                    return;
                }

                SetIconAndMessage($"{AppStrings.Current.UploadingFiles} {count} {AppStrings.Current.FilesRemaining}", "Assets/SpinnerThirdDuotone.png");
            }
            catch (Exception)
            {
            }
        }

        private void SetIconAndMessage(string message, string iconPath)
        {
            VPage.NavBar.SyncBannerImage.Path = iconPath;
            VPage.NavBar.SyncMessage.Text = message;
            VPage.NavBar.UpdateUI(false);
        }

        private Timer _remainingFilesTimer;

        #endregion
        public BackgroundWorker BgWorker { get; private set; }
        void InitialiseBgWorker()
        {
            // The worker name carries the concrete presenter type, for example
            // BgWorker(MapDisplayPR). An unhandled exception in its work raises the critical error
            // dialog.
            this.BgWorker = new BackgroundWorker($"BgWorker({GetType().Name})");
            this.BgWorker.OnException = new Action<Exception>((e) => { ShowCriticalError(e.Message, e); });
        }
        public override void Dispose()
        {
            // Page is set to null so that callbacks which check it, such as the one in
            // SyncStatusBarTapped, skip the page. The upload timer is stopped before base
            // disposal.
            BgWorker?.Dispose();
            BgWorker = null;
            ((VirtualUI)Page)?.Dispose();
            Page = null;
            Context = null;
            Model = null;
            StopMonitoring();
            base.Dispose();
        }
    }
}
