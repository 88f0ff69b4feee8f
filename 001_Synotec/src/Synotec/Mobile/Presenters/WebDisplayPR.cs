/*
 * Shows a web address in a web view and mirrors its loading state in the presenter. Parameters
 * arrive either as a WebDisplayParams object or as a bare address string. The web view reports
 * progress, title, start, finish and failure through the five public callbacks, which drive the
 * busy overlay and the nav bar title. Back first walks the web view's own history unless
 * ExitOnBack is set, and only then runs NavBackFn and leaves the page.
 */
using System;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using Synotec.Common.Utils;

namespace Synotec.Mobile.Presenters
{
    public class WebDisplayPR : PagePresenterBase<object, WebDisplayVPage>
    {
        public string WebAddress { get; set; }
        public bool IsPageLoading { get; set; }
        public bool ShowLoadingIndicator { get; set; }
        public bool ExitOnBack { get; set; }
        public Action NavBackFn { get; set; }

        protected override void InitialiseModel(object[] parameters)
        {
            // A bare string leaves ExitOnBack false and NavBackFn null and always shows the
            // loading indicator; any other type gives an empty address, which fails the URI check
            // later.
            if (parameters[0] is WebDisplayParams paramModel)
            {
                WebAddress = paramModel.WebAddress;
                ExitOnBack = paramModel.ExitOnBack;
                NavBackFn = paramModel.NavBackFn;
                ShowLoadingIndicator = paramModel.ShowLoadingIndicator;
            }
            else
            {
                WebAddress = parameters[0] as string ?? string.Empty;
                ShowLoadingIndicator = true;
            }

            // Placeholder title until OnTitleChanged supplies the page's own title.
            Title = VirtualUI.T.Loading;
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();

            // Only absolute URIs are loaded; an empty or relative address shows an error and the
            // web view is never set.
            if (!Uri.TryCreate(WebAddress, UriKind.Absolute, out var uri))
            {
                ShowCriticalError(AppStrings.Current.WebDisplayInvalidUrl);
                return;
            }

            Page.WebView.Set(
                WebAddress, 
                OnLoadingProgressChanged,
                OnTitleChanged,
                OnPageLoadStarted,
                OnPageLoadFinished,
                OnPageLoadFailed
            );
        }

        protected override bool CanShowForceSync => false;

        protected override void NavBackBtnTapped()
        {
            // The whole check runs inside the queued action; with no Context nothing happens at
            // all.
            Context?.QueueOnUiThread(() =>
            {
                if (!ExitOnBack && Page.WebView.CanGoBack())
                {
                    Page.WebView.GoBack();
                    return;
                }

                // NavBackFn runs before the base navigation leaves the page.
                NavBackFn?.Invoke();
                base.NavBackBtnTapped();
            });
        }

        public void OnPageLoadFailed(string error)
        {
            // Callbacks can arrive once the page is gone; a null Page is ignored.
            if (Page == null) return;

            IsPageLoading = false;
            ShowCriticalError(string.Format(VirtualUI.T.WebNavigationFailed, error));
        }

        public void OnPageLoadStarted()
        {
            IsPageLoading = true;
        }

        public void OnPageLoadFinished()
        {
            if (Page == null) return;

            IsPageLoading = false;
            SetBusy(false);
        }

        public void OnTitleChanged(string pageTitle)
        {
            if (Page == null) return;

            Title = pageTitle;
            // SetNavBar is applied again so the new title reaches the nav bar before it is
            // redrawn.
            SetNavBar();
            Page.NavBar.UpdateUI(false);
        }

        public override void OnResume()
        {
            IsReady = false;
            base.OnResume();
            IsReady = true;
        }

        public void OnLoadingProgressChanged(double percentage)
        {
            // The overlay shows only between load start and reaching 100; the percentage is
            // rounded to a whole number, e.g. 42.6 shows as 43. At 100 IsPageLoading turns false,
            // and OnPageLoadFinished is what clears the overlay.
            if (!ShowLoadingIndicator || !IsPageLoading || Page == null || !Page.WebView.CanShowBusyOverlay) return;

            SetBusy(true, string.Format(VirtualUI.T.LoadingPercentage, percentage.ToString("#0")));
            IsPageLoading = percentage < 100;
        }
    }

    /// <summary>
    /// Each property is copied one to one into WebDisplayPR by InitialiseModel.
    /// </summary>
    public class WebDisplayParams
    {
        public string WebAddress { get; set; }
        public bool ShowLoadingIndicator { get; set; }
        public bool ExitOnBack { get; set; }
        public Action NavBackFn { get; set; }
    }
}
