/*
 * Drives the sign-in page through its steps: entering a login id, choosing between direct and SSO
 * sign-in, entering a password, entering a TOTP code, and handing off to the start screen. The
 * current step lives in private flags that the controls' visibleFn and textFn lambdas read
 * whenever Page.UpdateUI runs, so each Show* method sets flags and then refreshes the page.
 * LoginStep1 looks at stored users and either moves on locally or asks the server for the login
 * method; LoginStep2 either completes an offline login against a stored user or calls
 * UpdateUserAsync, whose callbacks VerifySuccess, VerifyFail and MultiContextCallback choose what
 * happens next. SSO sign-in prepares an OIDC request, launches the browser, and resumes in
 * OnIncomingAppLink, which checks the returned claims and re-enters LoginStep2 with the subject
 * claim as the password.
 */
namespace Synotec.Mobile.Presenters
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Timers;
    using Synotec.Common;
    using Synotec.Common.ServiceModel.Mobile;
    using Synotec.Common.Utils;
    using Synotec.Mobile.Abstraction;
    using Synotec.Mobile.Pages;
    using Synotec.Mobile.UI;
    using Synotec.Mobile.Utils;
    using Synotec.Mobile.Workers;
    using IdentityModel;
    using IdentityModel.Client;
    using IdentityModel.OidcClient;
    using ServiceStack;
    using Models = Synotec.Mobile.Models;

    /// <summary>
    /// Model is the AppUser being typed into the page. _loginUser is the record that is actually
    /// signed in: either a matching stored user or a deep clone of Model, except in the demo path,
    /// where it is Model itself.
    /// </summary>
    [SuppressMessage("Maintainability", "SA1118: Parameter must not span multiple lines", Justification = "Need it here.")]
    public class LoginPR : PagePresenterBase<Models.AppUser, LoginVPage>
    {
        /// <summary>
        /// Rows of the Contexts picker, in picker order, so _lastContextSelected indexes into it.
        /// It is built from stored direct users in LoginStep1 or replaced by the server's list in
        /// MultiContextCallback.
        /// </summary>
        private List<ProviderData> _responseProviders = new List<ProviderData>();
        /// <summary>
        /// Session from the server's OIDC config. While set, the password box and forgot-password
        /// button are hidden and LoginStep2 always goes online, passing it to UpdateUserAsync.
        /// ShowLoginStep1 and DirectLoginTapped clear it.
        /// </summary>
        private string _oidcSession;
        /// <summary>
        /// Config from the last LoginMethodSuccess response. HandleOidcResultAsync reads its
        /// AdditionalClaims and IncludeSubjectIdentifierClaim, whereas Model.OidcConfig may instead
        /// come from a stored user.
        /// </summary>
        private OidcConfig _oidcConfig;
        /// <summary>
        /// Created by ShowSSOStep and used again in HandleOidcResultAsync; the redirect must be
        /// processed by the same client that prepared the request.
        /// </summary>
        private OidcClient _oidcClient;
        /// <summary>
        /// State returned by PrepareLoginAsync (start URL plus the values needed to validate the
        /// redirect); it must be passed back unchanged to ProcessResponseAsync.
        /// </summary>
        private AuthorizeState _oidcState;
        /// <summary>
        /// Step flags read by the visibility lambdas: password step, account-type choice step, and
        /// TOTP step. None of them set means the login id step.
        /// </summary>
        private bool _isLoginStep2;
        private bool _isLoginSelectStep;
        private bool _isLoginStep2FA;
        /// <summary>
        /// True when no single completed stored user matched in LoginStep2. CompleteLogin uses it
        /// to show the change-password message and passes it to OpenStartScreen.
        /// </summary>
        private bool _isNewUser;
        /// <summary>
        /// True when no users were stored at all when the model was created; it gates the demo
        /// button and the first-time busy text.
        /// </summary>
        private bool _isFirstLaunch;
        /// <summary>
        /// Set while an SSO redirect is being processed so that OnResume, fired as the app returns
        /// from the browser, does not reset the page to the login id step.
        /// </summary>
        private bool _isHandlingOidcResult;
        /// <summary>
        /// Index of the picked row in _responseProviders, not a provider id.
        /// </summary>
        private int _lastContextSelected;
        private Models.AppUser _loginUser;
        /// <summary>
        /// First page parameter, if any, passed on to the start screen by CompleteLogin.
        /// </summary>
        private string _incomingUrl;
        private AuthType _oidcAuthType;
        /// <summary>
        /// True when exactly one completed stored user matched the id, password and context.
        /// VerifyFail uses it to fall back to an offline login for Oidc users when the server
        /// cannot be reached.
        /// </summary>
        private bool _hasOfflineLogin;
        /// <summary>
        /// True from VerifySuccess until CompleteLogin, so ShowLoginStep2 does not hide the
        /// data-receiving busy overlay while transfers run.
        /// </summary>
        private bool _isSyncing;

        /// <summary>
        /// The timer and tap counter below implement the five-taps-on-the-logo version display; the
        /// timer is created lazily on the first tap.
        /// </summary>
        private Timer _timer;
        private int _clickCount;

        /// <summary>
        /// Authenticator download link taken from the TOTPRequiredException message; when present,
        /// the download button shows on the TOTP step.
        /// </summary>
        private string AuthAppURL { get; set; }

        /// <summary>
        /// Code typed in the TOTP box. It is sent with every UpdateUserAsync call and is empty
        /// outside the TOTP step, because ShowLoginStep2FA clears it.
        /// </summary>
        private string Totp { get; set; }

        /// <summary>
        /// Provider id of the picked context, or 0. It is read while the picker is visible and also
        /// in the TOTP step, where the picker is hidden but the earlier choice must still be sent.
        /// Example: rows A(3), B(7), Other(-1) with row 1 picked gives 7; an out-of-range index
        /// gives 0 through ElementAtOrDefault.
        /// </summary>
        private int SelectedContextId
        {
            get
            {
                if (Page.Contexts.Visible || _isLoginStep2FA)
                {
                    return _responseProviders.ElementAtOrDefault(_lastContextSelected)?.Id ?? 0;
                }

                return 0;
            }
        }

        /// <summary>
        /// Starts each visit with a blank AppUser, then uploads pending event logs and refreshes
        /// app settings in the background. Exceptions from starting these calls are only logged, so
        /// the page still opens; VerifyAppSettingsSuccess later refreshes the controls whose
        /// visibility depends on settings.
        /// </summary>
        protected override void InitialiseModel(object[] parameters)
        {
            Model = new Models.AppUser();
            // Evaluated once here, so a user stored later in this page's life does not hide the
            // demo button.
            _isFirstLaunch = Models.AppUser.UserCount() == 0;
            if (parameters != null && parameters.Length > 0)
            {
                _incomingUrl = parameters[0].ToString();
            }

            try
            {
                WebServiceCaller.SendEventLogs();
                WebServiceCaller.UpdateAppSettingsAsync(VerifyAppSettingsSuccess, VerifyAppSettingsFail);
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Binds each control to lambdas rather than values; they are re-evaluated on every
        /// Page.UpdateUI, which is how the Show* methods switch what the page displays.
        /// </summary>
        protected override void InitialisePage()
        {
            base.InitialisePage();

            // The id box is shown only in the first step; once past it, LoginIdLabel shows the
            // same id read-only.
            Page.LoginIdBox.Set(
                textChanged: text => Model.LoginId = text,
                completed: LoginTapped,
                visibleFn: v => !_isLoginStep2 && !_isLoginStep2FA && !_isLoginSelectStep,
                enabledFn: v => !_isLoginStep2);

            Page.LoginIdLabel.Set(
                textFn: v => Model.LoginId,
                visibleFn: v => (_isLoginStep2 || _isLoginStep2FA) && !_isLoginSelectStep);

            // The password box appears only for a direct login, meaning the password step with no
            // OIDC session.
            Page.TogglePasswordBox.Set(
                completed: LoginTapped,
                textChanged: text => Model.Password = text,
                visibleFn: v => _isLoginStep2 && !_oidcSession.HasValue());

            Page.TOTPBox.Set(
                completed: LoginTapped,
                textChanged: text => Totp = text,
                visibleFn: v => _isLoginStep2FA);

            // Text depends only on the password-step flag, so the TOTP step shows Next, not
            // SignIn.
            Page.LoginBtn.Set(
                tapped: LoginTapped,
                textFn: (v) => _isLoginStep2 ? VirtualUI.T.SignIn : VirtualUI.T.Next,
                visibleFn: v => !_isLoginSelectStep);

            Page.DirectLoginBtn.Set(
                tapped: DirectLoginTapped,
                textFn: (v) => VirtualUI.T.SignIn);

            Page.TypeSelectLayout.Set(
                visibleFn: v => _isLoginSelectStep);

            // Icon name and background colour follow Model.OidcConfig.AuthType; with no config the
            // icon is empty and the default sign-in colour is used.
            Page.SSOLoginImg.Set(
                tapped: SSOLoginTapped,
                iconFn: (v) => (Model.OidcConfig?.AuthType) switch
                {
                    AuthType.Okta => "Okta",
                    AuthType.Ping => "Ping",
                    AuthType.Azure => "Azure",
                    _ => string.Empty,
                });

            Page.SSOLoginLayout.Set(
                bgColorFn: (v) => (Model.OidcConfig?.AuthType) switch
                {
                    AuthType.Okta => VirtualUI.S.Color_OktaSSOBtnBG,
                    AuthType.Ping => VirtualUI.S.Color_PingIdentitySSOBtnBG,
                    AuthType.Azure => VirtualUI.S.Color_AzureADSSOBtnBG,
                    _ => VirtualUI.S.Color_SignInBtnBg,
                });

            // Going back to the user step also clears the typed id, password and OIDC session.
            Page.UserBtn.Set(
                tapped: ShowLoginStep1,
                visibleFn: v => _isLoginStep2 || _isLoginStep2FA);

            // Shown only when demo use is allowed, demo is enabled in settings, this is a first
            // launch, and the page is not on the password step.
            Page.DemoBtn.Set(
                tapped: DemoTapped,
                visibleFn: v =>
                {
                    if ("MELVILIA".ToLower().In("clientalpha", "clientbeta", "clientgamma") || VirtualUI.S.DemoAllowed)
                    {
                        if (AppConfig.Settings.DemoEnabled && _isFirstLaunch)
                        {
                            return !_isLoginStep2;
                        }
                    }

                    return false;
                });

            Page.TOTPDownloadBtn.Set(
                tapped: DownloadAuthenticatorTapped,
                visibleFn: v => _isLoginStep2FA && AuthAppURL.HasValue());

            Page.ForgotPasswordBtn.Set(
                tapped: ForgotPassword,
                visibleFn: e => AppConfig.Settings.ForgotPasswordEnabled && _isLoginStep2 && !_oidcSession.HasValue());

            // Hidden on the TOTP and choice steps, and when there is only one translation. IndexOf
            // returns -1 for an unknown current translation, and Math.Max turns that into row 0.
            Page.Translations.Set(
                visibleFn: v => !_isLoginStep2FA && !_isLoginSelectStep && VirtualUI.T.GetTranslationNames().Count > 1,
                selectedIndexFn: v => Math.Max(0, VirtualUI.T.GetTranslationNames().IndexOf(AppConfig.Settings.CurrentTranslation)),
                itemsFn: v =>
                {
                    var picks = new List<VPickerItem>();
                    var idx = 0;
                    foreach (var translationName in VirtualUI.T.GetTranslationNames())
                    {
                        picks.Add(new VPickerItem
                        {
                            Selected = translationName == AppConfig.Settings.CurrentTranslation,
                            Index = idx++,
                            Text = translationName,
                        });
                    }

                    return picks;
                },
                selectionChanged: (idx, sel) =>
                {
                    // Ignores "no selection" and re-picking the current language; UpdateUI(false)
                    // then re-evaluates the text lambdas in the new language.
                    if (sel > -1 && sel != VirtualUI.T.GetLanguageIndex())
                    {
                        VirtualUI.T.SetTranslation(sel);
                        Page.UpdateUI(false);
                    }
                });

            // selectedIndex is read once at binding time, unlike the Fn lambdas, so later changes
            // set Contexts.SelectedIndex directly in MultiContextCallback. The picker shows only
            // on the password step with at least one context.
            Page.Contexts.Set(
                selectedIndex: _responseProviders.Count == 0 ? 0 : _lastContextSelected,
                visibleFn: v => _isLoginStep2 && _responseProviders.Count > 0,
                itemsFn: v =>
                {
                    var picks = new List<VPickerItem>();
                    var idx = 0;
                    foreach (var provider in _responseProviders)
                    {
                        picks.Add(new VPickerItem
                        {
                            Selected = false,
                            Index = idx++,
                            Text = provider.Name,
                        });
                    }

                    return picks;
                },
                selectionChanged: (idx, sel) =>
                {
                    // Keeps the last real pick when the picker reports -1.
                    if (sel > -1)
                    {
                        _lastContextSelected = sel;
                    }
                });

            Page.LoginLogo.Set(
                tapped: () =>
                {
                    if (_timer == null)
                    {
                        // AutoReset false makes the timer a single 3-second window opened by the
                        // first tap; when it elapses the count drops back to 0. Five taps inside
                        // the window show the version and stop the timer, and the next tap starts
                        // a fresh window.
                        _timer = new Timer(3000) { AutoReset = false };
                        _timer.Elapsed += (_, _) => _clickCount = 0;
                    }

                    _clickCount++;
                    if (_clickCount == 5)
                    {
                        _timer.Stop();
                        ShowInfoMessage(AppConfig.FullAppVersion, 3000);
                    }

                    if (!_timer.Enabled)
                    {
                        _timer.Start();
                    }
                });
        }

        protected override void InitialiseNavBar()
        {
            base.InitialiseNavBar();
            // The login page has no navigation bar.
            Page.NavBar.Visible = false;
        }

        /// <summary>
        /// IsReady is false while the current step is redrawn. Resuming on the password or TOTP
        /// step keeps that step. Resuming while an SSO redirect is being handled changes nothing.
        /// Any other case, the choice step included, returns to the login id step and clears typed
        /// input.
        /// </summary>
        public override void OnResume()
        {
            IsReady = false;
            base.OnResume();

            if (_isLoginStep2)
            {
                ShowLoginStep2();
            }
            else if (_isLoginStep2FA)
            {
                ShowLoginStep2FA();
            }
            else if (!_isHandlingOidcResult)
            {
                ShowLoginStep1();
            }

            IsReady = true;
        }

        /// <summary>
        /// Signs in as the demo user. _loginUser is Model itself here, not a clone, so
        /// Model.IsDemoUser is what VerifyFail and CompleteLogin later see. Credentials are empty,
        /// context is 0, and the final flag is true. Exceptions raised while starting the call go
        /// to VerifyFail, which clears the busy state.
        /// </summary>
        public void DemoTapped()
        {
            DbHelper.ResetConnections();
            SetBusy(true, VirtualUI.T.SigningIn);
            try
            {
                _loginUser = Model;
                _loginUser.Initialise("demo");
                _loginUser.IsDemoUser = true;

                WebServiceCaller.UpdateUserAsync(
                    _loginUser,
                    string.Empty,
                    string.Empty,
                    VerifySuccess,
                    VerifyFail,
                    MultiContextCallback,
                    0,
                    true);
            }
            catch (Exception ex)
            {
                VerifyFail(ex);
            }
        }

        public void SSOLoginTapped()
        {
            SetBusy(true, VirtualUI.T.PleaseWait);
            // Reuses the config only when both it and a session came from the server. A config
            // loaded from a stored user in LoginStep1 has no session, so the login method is
            // fetched again; LoginMethodSuccess then sees the choice step already showing and goes
            // to SSO.
            if (Model.OidcConfig != null && _oidcSession != null)
            {
                ShowSSOStep(Model.OidcConfig);
            }
            else
            {
                WebServiceCaller.GetLoginMethodAsync(Model.LoginId, LoginMethodSuccess, LoginMethodFail);
            }
        }

        /// <summary>
        /// Picking direct sign-in drops the OIDC session, so the password box shows and LoginStep2
        /// may complete offline.
        /// </summary>
        public void DirectLoginTapped()
        {
            _isLoginSelectStep = false;
            _oidcSession = null;
            ShowLoginStep2();
        }

        /// <summary>
        /// Shared by the button and by keyboard completion in all three boxes. Database connections
        /// are reset only on the first step. A support login string takes priority over the normal
        /// steps; both the password and TOTP steps go to LoginStep2.
        /// </summary>
        public void LoginTapped()
        {
            if (!_isLoginStep2 && !_isLoginStep2FA)
            {
                DbHelper.ResetConnections();
            }

            Page.Toast.Dismiss();
            if (HandleSupportLogin())
            {
                return;
            }

            if (_isLoginStep2FA)
            {
                LoginStep2();
            }
            else if (!_isLoginStep2)
            {
                LoginStep1();
            }
            else
            {
                LoginStep2();
            }
        }

        public void DownloadAuthenticatorTapped()
        {
            if (AuthAppURL.HasValue())
            {
                // Opens the download link in the external web view.
                AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.ExtWeb, AuthAppURL));
            }
        }

        #region Private

        /// <summary>
        /// Returns true when the login id was a support login string and has been fully handled
        /// here, either rejected with an alert or sent straight to LoginStep2 with fixed
        /// credentials and the decoded password. Any earlier support login is cleared each time.
        /// </summary>
        private bool HandleSupportLogin()
        {
            AppConfig.SupportLogin = null;
            if (SupportLogin.IsSupportLoginString(Model.LoginId))
            {
                var supportLogin = SupportLogin.FromSupportLoginString(Model.LoginId, out var decodedPassword);
                if (supportLogin == null)
                {
                    ShowAlert(AppStrings.Current.EmailInvalid);
                    return true;
                }

                DbHelper.ResetConnections();
                Model.EmailAddress = "q@q.com";
                Model.LoginId = "q@q.com";
                Model.Password = decodedPassword;
                LoginStep2(supportLogin: supportLogin);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Decides what follows the login id step. Stored users set up for the account-type choice
        /// go to the choice step; stored users that all sign in directly go to the password step
        /// with their contexts; any other case, including no stored users, asks the server.
        /// </summary>
        public void LoginStep1()
        {
            // Cleared first so contexts from an earlier id never show for this one.
            _responseProviders.Clear();

            if (!Model.ValidateLoginId())
            {
                ShowAlert(Model.GetAllErrors());
                return;
            }

            // A "test+" prefix selects the test API and is removed from the id, so "test+name"
            // becomes "name". Otherwise the production API is used. Both branches save the setting
            // so later calls use that URL.
            if (Model.LoginId.StartsWithIgnoreCase("test+"))
            {
                Model.LoginId = Model.LoginId.Substring(5);
                AppConfig.Settings.ApiServiceUrl = AppConfig.GetTestAPIUrl();
                AppConfig.Settings.Save();
            }
            else
            {
                AppConfig.Settings.ApiServiceUrl = AppConfig.GetProdAPIUrl();
                AppConfig.Settings.Save();
            }

            var existingUsers = Models.AppUser.GetUsersInOrderOfLastSync(Model.LoginId);
            if (existingUsers.Any(u => u.AuthMethod == LoginAuthMethod.TypeSelect && u.OidcConfig != null))
            {
                // Stored users come in order of last sync, so the config is taken from the most
                // recently synced user with the choice method.
                var oidcConfig = existingUsers
                    .Where(u => u.AuthMethod == LoginAuthMethod.TypeSelect && u.OidcConfig != null)
                    .First()
                    .OidcConfig;
                Model.OidcConfig = oidcConfig;
                ShowLoginSelectStep();
            }
            else
            {
                if (existingUsers?.Count > 0)
                {
                    // Only when every stored user signs in directly is the server skipped.
                    var allDirect = existingUsers
                        .All(u => u.AuthMethod == LoginAuthMethod.Direct);
                    if (allDirect)
                    {
                        // Builds the context list from stored users with a provider, sorted by
                        // name and deduplicated by id. Example: users with providers 7 "B", 3 "A",
                        // 7 "B" give A(3), B(7).
                        var directWithContexts = existingUsers
                            .Where(u => u.ProviderId > 0)
                            .OrderBy(p => p.ProviderName);
                        foreach (var existing in directWithContexts)
                        {
                            if (!_responseProviders.Any(r => r.Id == existing.ProviderId))
                            {
                                _responseProviders.Add(new ProviderData { Id = existing.ProviderId, Name = existing.ProviderName });
                            }
                        }

                        if (_responseProviders.Count > 0)
                        {
                            // An "Other" row with id -1 lets the user ask for a context not stored
                            // yet; SelectedContextId then yields -1, and LoginStep2 sends 0 for
                            // it.
                            _responseProviders.Add(new ProviderData { Id = -1, Name = VirtualUI.T.Other });
                        }

                        ShowLoginStep2();
                        return;
                    }
                }

                try
                {
                    SetBusy(true, VirtualUI.T.PleaseWait);
                    // Exceptions raised while starting the call go to LoginMethodFail, which
                    // clears the busy state.
                    WebServiceCaller.GetLoginMethodAsync(Model.LoginId, LoginMethodSuccess, LoginMethodFail);
                }
                catch (Exception ex)
                {
                    LoginMethodFail(ex);
                }
            }
        }

        /// <summary>
        /// Validates input, picks the user record, then completes offline or verifies with the
        /// server. forceOffline is set only by VerifyFail's offline fallback; supportLogin comes
        /// from HandleSupportLogin and always forces the server path.
        /// </summary>
        public void LoginStep2(bool forceOffline = false, SupportLogin supportLogin = null)
        {
            // On the TOTP step an empty code is rejected before anything else.
            if (_isLoginStep2FA && !Totp.HasValue())
            {
                ShowAlert(VirtualUI.T.InvalidVerificationCode);
                return;
            }

            if (!Model.ValidatePassword(true))
            {
                ShowAlert(Model.GetAllErrors());
                return;
            }

            if (_isFirstLaunch)
            {
                SetBusy(true, VirtualUI.T.FirstTimeSetup);
            }
            else
            {
                SetBusy(true, VirtualUI.T.SigningIn);
            }

            _loginUser = null;
            var existingUsers = Models.AppUser.GetUsersInOrderOfLastSync(Model.LoginId, Model.Password, SelectedContextId);
            // An offline login needs exactly one completed stored user matching id, password and
            // context. Example: two completed matches give false, so the login is treated as a new
            // user and goes to the server.
            _hasOfflineLogin = existingUsers?.Where(u => !u.NeedToCompleteLogin).Count() == 1;
            if (_hasOfflineLogin)
            {
                _loginUser = existingUsers.First(u => !u.NeedToCompleteLogin);
                _isNewUser = false;
            }
            else
            {
                _isNewUser = true;
                // A clone keeps Model free of the changes that Initialise and the server response
                // make to the user being signed in.
                _loginUser = Model.DeepClone();
                _loginUser.Initialise(Model.Password, supportLogin);
            }

            try
            {
                // Set before the branch because the offline test reads AppConfig.User and
                // AppConfig.Provider.
                AppConfig.SetUser(_loginUser);
                // Completes offline without the server only for a known stored user signing in
                // directly with a password: no OIDC session, method not Oidc, no web login
                // required, provider known, and the provider does not demand 2FA on every login.
                // forceOffline skips those checks, but a support login always goes online.
                if ((forceOffline ||
                    (!_oidcSession.HasValue() &&
                    !Model.AuthMethod.In(LoginAuthMethod.Oidc) &&
                    !_isNewUser &&
                    !AppConfig.User.RequiresWebLogin &&
                    AppConfig.Provider != null &&
                    !AppConfig.Provider.TwoFAVerifyOnEachLogin)) &&
                    supportLogin == null)
                {
                    CompleteLogin(true);
                }
                else
                {
                    try
                    {
                        SetBusy(true, VirtualUI.T.SigningIn);
                        // Repeats the test-API choice on the signed-in user's id, because a stored
                        // user's id may still carry the "test+" prefix.
                        if (AppConfig.User.LoginId.StartsWithIgnoreCase("test+"))
                        {
                            AppConfig.User.LoginId = AppConfig.User.LoginId.Substring(5);
                            AppConfig.Settings.ApiServiceUrl = AppConfig.GetTestAPIUrl();
                            AppConfig.Settings.Save();
                        }
                        else
                        {
                            AppConfig.Settings.ApiServiceUrl = AppConfig.GetProdAPIUrl();
                            AppConfig.Settings.Save();
                        }

                        // Only a positive context id is sent, so "Other" (-1) and no pick both
                        // send 0. The result arrives through VerifySuccess, VerifyFail or
                        // MultiContextCallback.
                        WebServiceCaller.UpdateUserAsync(
                            AppConfig.User,
                            Model.Password,
                            null,
                            VerifySuccess,
                            VerifyFail,
                            MultiContextCallback,
                            SelectedContextId > 0 ? SelectedContextId : 0,
                            false,
                            oidcSession: _oidcSession,
                            supportLogin: supportLogin,
                            totp: Totp);
                    }
                    catch (Exception ex)
                    {
                        VerifyFail(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                SetBusy(false, string.Empty);
                // Tags the logged exception with the typed id ("-" when there is no model) before
                // showing a generic alert.
                ex.Data["LoginId"] = Model == null ? "-" : Model.LoginId;
                AppConfig.Logger.Error(ex);
                ShowAlert(VirtualUI.T.CouldNotLogin);
            }
        }

        /// <summary>
        /// Resets to an empty login id step: clears typed credentials, logout URL and OIDC session,
        /// then focuses the id box without raising the keyboard.
        /// </summary>
        private void ShowLoginStep1()
        {
            _isLoginStep2 = false;
            _isLoginStep2FA = false;
            SetBusy(false);
            Page.LoginIdBox.Text = string.Empty;
            Page.TogglePasswordBox.Text = string.Empty;
            Page.TogglePasswordBox.Reset();
            Model.LoginId = string.Empty;
            Model.Password = string.Empty;
            Model.LogOutUrl = string.Empty;
            _oidcSession = null;
            Page.UpdateUI(updateAllProps: false);
            Page.LoginIdBox.Focus(showKeyboard: false);
        }

        private void ShowLoginStep2()
        {
            _isLoginStep2 = true;
            _isLoginStep2FA = false;
            _isLoginSelectStep = false;

            // While post-login sync is running, the ReceivingData busy overlay must stay up.
            if (!_isSyncing)
            {
                SetBusy(false);
            }

            Page.UpdateUI(updateAllProps: false);
            Page.TogglePasswordBox.Focus(showKeyboard: false);
        }

        /// <summary>
        /// Shows the choice between direct and SSO sign-in; Model.OidcConfig must already be set
        /// for the SSO button's icon and colour.
        /// </summary>
        private void ShowLoginSelectStep()
        {
            _isLoginStep2FA = false;
            _isLoginStep2 = false;
            _isLoginSelectStep = true;
            SetBusy(false);
            Page.UpdateUI(updateAllProps: false);
        }

        /// <summary>
        /// Builds client options for the config's AuthType, prepares the authorization request, and
        /// opens its start URL outside the app. Busy stays on; the result returns through
        /// OnIncomingAppLink, and any failure here clears busy and shows the SSO failure alert.
        /// </summary>
        private async void ShowSSOStep(OidcConfig OidcConfig)
        {
            try
            {
                Model.OidcConfig = OidcConfig;
                _isLoginSelectStep = false;
                _oidcAuthType = OidcConfig.AuthType;
                var additionalParams = new Parameters();

                var options = new OidcClientOptions
                {
                    Authority = OidcConfig.Authority,
                    ClientId = OidcConfig.ClientId,
                };

                if (OidcConfig.AuthType == AuthType.Okta)
                {
                    // Standard OIDC scopes, with offline_access for a refresh token, and the app's
                    // own oidc link as redirect.
                    options.Scope = "openid profile email offline_access";
                    options.RedirectUri = "MELVILIA".ToLowerInvariant() + "://oidc";
                }
                else if (OidcConfig.AuthType == AuthType.Azure)
                {
                    // Same scopes and redirect. Discovery skips issuer-name and endpoint checks,
                    // and no access-token hash is required. The prompt parameter asks for either a
                    // fresh sign-in or the account picker.
                    options.Scope = "openid profile email offline_access";
                    options.RedirectUri = "MELVILIA".ToLowerInvariant() + "://oidc";
                    options.Policy = new Policy
                    {
                        Discovery = new DiscoveryPolicy { ValidateIssuerName = false, ValidateEndpoints = false },
                        RequireAccessTokenHash = false,
                    };

                    if ("MELVILIA".ToLower() == "clientdelta")
                    {
                        additionalParams.Add("prompt", "login");
                    }
                    else
                    {
                        additionalParams.Add("prompt", "select_account");
                    }
                }
                else if (OidcConfig.AuthType == AuthType.Ping)
                {
                    var apiUrl = AppConfig.GetProdAPIUrl().SubstringSafe(0, AppConfig.GetProdAPIUrl().IndexOf("/api")).TrimEnd('/');
                    options.RedirectUri = $"{apiUrl}/appredirect?link=MELVILIA://oidc".ToLowerInvariant();
                    options.Scope = "openid";
                    options.ClientSecret = OidcConfig.ClientSecret;
                    options.Policy = new Policy
                    {
                        Discovery = new DiscoveryPolicy { ValidateEndpoints = false },
                        RequireAccessTokenHash = false,
                    };

                    // Identity provider, SaaS and connection ids from the config are sent as extra
                    // authorize parameters.
                    additionalParams.Add("idpid", OidcConfig.IdpId);
                    additionalParams.Add("saasid", OidcConfig.SaasId);
                    additionalParams.Add("connectionid", OidcConfig.ConnectionId);
                }

                _oidcClient = new OidcClient(options);
                _oidcState = await _oidcClient.PrepareLoginAsync(additionalParams);
                // Launched on the UI thread because the await may resume elsewhere.
                Context.QueueOnUiThread(() =>
                {
                    AppConfig.Navigation.LaunchAppForReturn(_oidcState.StartUrl);
                });
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error("LoginMethodSuccess->OidcLogin", ex, null, true);
                SetBusy(false);
                ShowAlert(VirtualUI.T.SSOLoginFailed);
            }
        }

        /// <summary>
        /// Shows the TOTP step with an empty code. The Page checks guard the page updates, since
        /// this also runs from a dialog's back callback.
        /// </summary>
        private void ShowLoginStep2FA()
        {
            _isLoginStep2FA = true;
            _isLoginStep2 = false;
            Totp = string.Empty;
            if (Page != null)
            {
                Page.TOTPBox.Text = string.Empty;
                Page.UpdateUI(updateAllProps: false);
                Page.TOTPBox.Focus(showKeyboard: false);
            }

            SetBusy(false);
        }

        /// <summary>
        /// Session and config are stored before the null check. A first choice-method response
        /// shows the choice step; if the choice step is already showing, meaning the SSO button was
        /// tapped, it falls through to SSO. Direct goes to the password step, and any other method
        /// goes straight to SSO.
        /// </summary>
        private async void LoginMethodSuccess(LoginMethodTxResponse response)
        {
            _oidcSession = response?.OidcConfig?.Session;
            _oidcConfig = response?.OidcConfig;
            if (response == null)
            {
                LoginMethodFail(new Exception("LoginMethodTxResponse was null"));
                return;
            }

            Model.AuthMethod = response.Method;
            Model.LogOutUrl = response?.OidcConfig?.LogOffUrl;

            if (response.Method == LoginAuthMethod.TypeSelect && !_isLoginSelectStep)
            {
                Model.OidcConfig = response.OidcConfig;
                ShowLoginSelectStep();
            }
            else if (response.Method == LoginAuthMethod.Direct)
            {
                ShowLoginStep2();
            }
            else
            {
                _isLoginSelectStep = false;
                ShowSSOStep(response.OidcConfig);
            }
        }

        /// <summary>
        /// "://oidc" also matches "://oidclogout", so logout links are excluded explicitly and left
        /// for other handlers. Returning true claims the link even though the processing finishes
        /// asynchronously.
        /// </summary>
        public override bool OnIncomingAppLink(string url)
        {
            if (url == null ||
                !url.ContainsIgnoreCase("://oidc") ||
                url.ContainsIgnoreCase("://oidclogout"))
            {
                return false;
            }

            HandleOidcResultAsync(url);
            return true;
        }

        /// <summary>
        /// Checks the redirect and turns it into a login. Any failed check throws, so the catch
        /// clears busy and shows one SSO-failed alert for every cause.
        /// </summary>
        private async void HandleOidcResultAsync(string url)
        {
            LoginResult oidcResult = null;
            try
            {
                _isHandlingOidcResult = true;
                oidcResult = await _oidcClient.ProcessResponseAsync(url, _oidcState);

                // A null result counts as an error, like one flagged IsError.
                if (oidcResult?.IsError ?? true)
                {
                    throw new Exception("SSO Failed - Error: " + (oidcResult?.Error ?? string.Empty));
                }

                var subjectClaims = oidcResult?.User?.Claims;
                // A "sub" claim is required because its value becomes the password.
                if (subjectClaims == null ||
                    !subjectClaims.Any() ||
                    !subjectClaims.Any(c => c.Type.EqualsIgnoreCase("sub")))
                {
                    throw new Exception("SSO Failed - Invalid OidcResult");
                }

                var logOutUrl = "MELVILIA".ToLowerInvariant() + "://oidclogout";

                // Each provider must return a claim tying the sign-in to the typed id. Okta needs
                // email or preferred_username equal to it, Azure needs email, upn or unique_name
                // containing it, and Ping needs sub or preferred_username equal to it.
                if (_oidcAuthType == AuthType.Okta)
                {
                    if (!subjectClaims.Any(c =>
                        c.Type.InIgnoreCase("email", "preferred_username") &&
                        c.Value.EqualsIgnoreCase(Model.LoginId)))
                    {
                        throw new Exception("SSO Failed - Invalid OidcResult");
                    }

                    // The stored logout URL is a format string whose placeholder takes the id
                    // token, with the app's logout link added as post-logout redirect; a missing
                    // token leaves it empty.
                    Model.LogOutUrl = string.Format(Model.LogOutUrl, oidcResult?.IdentityToken ?? string.Empty) + "&post_logout_redirect_uri=" + logOutUrl;
                }
                else if (_oidcAuthType == AuthType.Azure)
                {
                    if (!subjectClaims.Any(c =>
                        c.Type.InIgnoreCase("email", "upn", "unique_name") &&
                        c.Value.ContainsIgnoreCase(Model.LoginId)))
                    {
                        throw new Exception("SSO Failed - Invalid OidcResult");
                    }
                }
                else if (_oidcAuthType == AuthType.Ping)
                {
                    if (!subjectClaims.Any(c =>
                        c.Type.InIgnoreCase("sub", "preferred_username") &&
                        c.Value.EqualsIgnoreCase(Model.LoginId)))
                    {
                        throw new Exception("SSO Failed - Invalid OidcResult");
                    }
                }

                // Every configured extra claim must be present with exactly that value; types here
                // are compared case-sensitively.
                if (_oidcConfig.AdditionalClaims.HasValues())
                {
                    foreach (var additional in _oidcConfig.AdditionalClaims)
                    {
                        var claim = subjectClaims.FirstOrDefault(c => c.Type == additional.Key);
                        if (claim == null || claim.Value != additional.Val)
                        {
                            throw new Exception("SSO Failed - Invalid OidcResult");
                        }
                    }
                }

                // The subject value becomes the password and is checked against stored users or
                // the server like a typed one.
                Model.Password = subjectClaims.First(c => c.Type.EqualsIgnoreCase("sub")).Value;

                if (_oidcConfig.IncludeSubjectIdentifierClaim)
                {
                    Model.SubjectIdentifierClaim = subjectClaims.First(c => c.Type.EqualsIgnoreCase("sub")).Value;
                }

                // The flag stays set through LoginStep2 and is cleared only after it returns, so a
                // resume during that call leaves the page alone.
                LoginStep2();
                _isHandlingOidcResult = false;
            }
            catch (Exception ex)
            {
                AppConfig.Logger.Error("LoginVM->HandleIncomingAppLink", ex, null, false);
                _isHandlingOidcResult = false;
                SetBusy(false);
                ShowAlert(VirtualUI.T.SSOLoginFailed);
            }
        }

        /// <summary>
        /// Clears busy and alerts. When an exception is given, it is logged against a throwaway
        /// user carrying the typed id and device id, and the logs are sent at once.
        /// </summary>
        private void LoginMethodFail(Exception e)
        {
            SetBusy(false, string.Empty);
            ShowAlert(VirtualUI.T.LoginFailed);

            if (e != null)
            {
                var user = new Models.AppUser
                {
                    LoginId = Model.LoginId,
                    DeviceIdPlain = VirtualUI.D.GetDeviceId(),
                };

                AppConfig.Logger.Error(e, user);
                WebServiceCaller.SendEventLogs();
            }
        }

        /// <summary>
        /// Refreshes only the controls whose visibility or items depend on app settings; the null
        /// checks cover a reply that arrives before the page exists.
        /// </summary>
        private void VerifyAppSettingsSuccess(AppSettingsTxResponse response)
        {
            Page?.DemoBtn?.UpdateUI(updateAllProps: false);
            Page?.ForgotPasswordBtn?.UpdateUI(updateAllProps: false);
            Page?.Translations?.UpdateUI(updateAllProps: true);
        }

        private void VerifyAppSettingsFail(Exception ex)
        {
            AppConfig.Logger.Error("VerifyAppSettingsFail", ex);
        }

        /// <summary>
        /// Saves the server's user data, records a support login, makes the user current, stores
        /// any provider, then queues realtime content and task searches. The transfer worker calls
        /// CompleteLogin(false) when done.
        /// </summary>
        private void VerifySuccess(LoginTxResponse r, SupportLogin supportLogin)
        {
            _loginUser.FromLoginTx(r);
            _loginUser.Upsert();
            if (supportLogin != null)
            {
                AppConfig.SupportLogin = supportLogin;
                _loginUser.IsSupportLogin = true;
            }

            AppConfig.SetUser(_loginUser);
            if (r.Provider != null)
            {
                Models.Provider.FromDownload(r.Provider);
            }

            _isSyncing = true;
            SetBusy(true, VirtualUI.T.ReceivingData);
            TransferScheduler.UserContentSearch(Models.Transfer.PRIORITY_REALTIME);
            TransferScheduler.UserTaskSearch(Models.Transfer.PRIORITY_REALTIME);
            TransferWorker.Start(() => CompleteLogin(false), Models.Transfer.PRIORITY_BG_NORMAL, true);
        }

        /// <summary>
        /// Logs the failure, unwraps the first inner exception of an AggregateException, then
        /// chooses the next step. It may fall back offline, move to the TOTP step, open 2FA
        /// enrolment, or show an error alert.
        /// </summary>
        private void VerifyFail(Exception e)
        {
            if (e != null)
            {
                var user = new Models.AppUser
                {
                    LoginId = Model.LoginId,
                    DeviceIdPlain = VirtualUI.D.GetDeviceId(),
                };

                AppConfig.Logger.Error(e, user);
            }

            if (e is AggregateException ae)
            {
                e = ae.InnerExceptions?.FirstOrDefault();
            }

            SetBusy(false, string.Empty);
            // When an Oidc user with an offline record cannot reach the server, the login
            // completes offline instead of failing.
            if (Model.AuthMethod.In(LoginAuthMethod.Oidc) &&
                _hasOfflineLogin &&
                e is ServiceStack.WebServiceException or System.Net.WebException)
            {
                LoginStep2(true);
                return;
            }

            if (e is WebServiceException wse)
            {
                if (wse.ErrorCode == "TOTPEnrollmentException")
                {
                    Page.Dialog.Title = AppStrings.Current.TwoFactorAuthentication;
                    Page.Dialog.Message = AppStrings.Current.RegisterFor2FA;
                    Page.Dialog.Option1 = AppStrings.Current.Ok;
                    Page.Dialog.OptionSelected = (option) =>
                    {
                        var data = wse.ErrorMessage.SplitOnFirst('|');
                        var sessionKey = data[0];
                        var redirectEndpoint = data.Length > 1 ? "https://" + data[1] : AppConfig.StripAPIFromUrl(AppConfig.GetProdAPIUrl());
                        AppConfig.Navigation.Navigate(NavigateRequest.To(AppView.WebDisplay, new WebDisplayParams
                        {
                            WebAddress = redirectEndpoint + "/AppRedirect/EnrollApp2Fa?sessionKey=" + sessionKey,
                            ExitOnBack = true,
                            ShowLoadingIndicator = true,
                            NavBackFn = () =>
                            {
                                ShowLoginStep2FA();
                            },
                        }));
                    };

                    Page.Dialog.Show();
                    return;
                }

                // The message of this error is the authenticator download link used by the TOTP
                // step.
                if (wse.ErrorCode == "TOTPRequiredException")
                {
                    AuthAppURL = wse.ErrorMessage;
                    ShowLoginStep2FA();
                    return;
                }

                if (wse.ErrorCode == "TOTPInvalidException")
                {
                    ShowLoginStep2FA();
                    ShowAlert(AppStrings.Current.InvalidVerificationCode);
                    return;
                }

                // A demo user gets the demo alert whatever the error code.
                if (Model.IsDemoUser)
                {
                    ShowAlert(VirtualUI.T.DemoNotAvailable);
                }
                else if (wse.ErrorCode == "UserLimitException")
                {
                    ShowAlert(VirtualUI.T.UserLimitsMessage);
                }
                else if (wse.ErrorCode == "DeviceLimitException")
                {
                    ShowAlert(VirtualUI.T.DeviceLimitsMessage);
                }
                else if (wse.ErrorCode == "AccountSuspendedException")
                {
                    ShowAlert(wse.Message.ContainsIgnoreCase("Trial") ? VirtualUI.T.TrialPeriodEnded : VirtualUI.T.AccountSuspendedMessage);
                }
                else if (wse.ErrorCode == "UnauthorizedAccessException")
                {
                    ShowAlert(VirtualUI.T.CouldNotLogin);
                }
                else
                {
                    ShowAlert(VirtualUI.T.VerificationFailed);
                }
            }
            else
            {
                ShowAlert(VirtualUI.T.VerificationFailed);
            }

            // Reached only by the alert branches; the enrolment, TOTP and offline branches return
            // earlier without sending logs.
            WebServiceCaller.SendEventLogs();
        }

        /// <summary>
        /// The server wants a context chosen. Its list replaces the local one with no "Other" row,
        /// the first row is selected, and the password step shows so the user can pick and submit
        /// again.
        /// </summary>
        private void MultiContextCallback(LoginTxResponse response)
        {
            _responseProviders = response.Providers ?? new List<ProviderData>();
            _lastContextSelected = 0;
            if (Page.Contexts.Visible)
            {
                Page.Contexts.SelectedIndex = _lastContextSelected;
            }

            ShowLoginStep2();
        }

        private void CompleteLogin(bool runLoginBits)
        {
            // Marking the user completed and saving it is what lets a later LoginStep2 count this
            // user for offline login.
            AppConfig.User.NeedToCompleteLogin = false;
            AppConfig.User.Upsert();

            // The password is kept on the device only when the platform config asks for it, and
            // never for the demo user.
            if (VirtualUI.P.Config.SaveUser && !Model.IsDemoUser)
            {
                VirtualUI.D.SavedPassword = Model.Password;
            }

            _isSyncing = false;
            SetBusy(false, string.Empty);
            // New users are prompted to change their password unless the provider disables
            // password changes.
            if (_isNewUser && !AppConfig.Provider.Config.DisablePassChange)
            {
                ShowInfoMessage(AppStrings.Current.WelcomeChangePassword, 3000);
            }

            // Passes the saved page parameter on when there is one, otherwise null.
            object[] incoming = _incomingUrl.HasValue() ? new object[] { _incomingUrl } : null;
            AppConfig.Recorder?.RecordUserLogin();
            AppConfig.Recorder?.RecordDeviceInfo(true);
            // runLoginBits is true for an offline login and false after the server sync path.
            AppConfig.Navigation.OpenStartScreen(_isNewUser, runLoginBits, Context, incoming);
        }

        /// <summary>
        /// Opens only one reset dialog at a time, pre-filled with the typed id or else the email
        /// address. Cancel, an empty input or a null result does nothing.
        /// </summary>
        private void ForgotPassword()
        {
            if (Page.InputDialog.IsShowing)
            {
                return;
            }

            Page.InputDialog.Title = VirtualUI.T.ForgotPassword;
            Page.InputDialog.Message = VirtualUI.T.RecoveryMessage;
            Page.InputDialog.Option1 = VirtualUI.T.Send;
            Page.InputDialog.Option2 = VirtualUI.T.Cancel;
            Page.InputDialog.DefaultValue = Model.LoginId.HasValue() ? Model.LoginId : Model.EmailAddress;
            Page.InputDialog.OptionSelected = (result) =>
            {
                if (result == null)
                {
                    return;
                }

                if (result.Option == DialogOption.Option1 && result.Input.HasValue())
                {
                    RequestPasswordReset(result.Input);
                }
            };

            Page.InputDialog.Show();
        }

        /// <summary>
        /// Sends the reset straight to the "loginreset" endpoint of the current API URL with a
        /// 10-second timeout, instead of going through WebServiceCaller. Failures while building or
        /// starting the request go to RecoveryFail.
        /// </summary>
        private void RequestPasswordReset(string loginId)
        {
            try
            {
                var tx = new LoginResetTx
                {
                    AccessKey = ServiceAccess.MakeAccessKey(),
                    Email = loginId,
                    LoginId = loginId,
                };

                var client = new ServiceStack.JsonServiceClient
                {
                    BaseUri = AppConfig.Settings.ApiServiceUrl,
                    Timeout = TimeSpan.FromSeconds(10),
                };

                // The continuation runs on the default task scheduler. A cancelled task has no
                // Exception, so RecoveryFail gets null and only alerts.
                client.PutAsync<LoginResetTxResponse>("loginreset", tx)
                    .ContinueWith(t =>
                    {
                        // A reply without Success shows the server's message, or the generic
                        // recovery failure when there is none.
                        if (t.IsFaulted || t.IsCanceled)
                        {
                            RecoveryFail(t.Exception);
                        }
                        else if (t.Result?.Success ?? false)
                        {
                            ShowInfoMessage(VirtualUI.T.RecoverySuccess);
                        }
                        else
                        {
                            ShowAlert(t.Result?.Message ?? VirtualUI.T.RecoveryFail);
                        }
                    });
            }
            catch (Exception ex)
            {
                RecoveryFail(ex);
            }
        }

        /// <summary>
        /// Always alerts; logs only when there is an exception to log.
        /// </summary>
        private void RecoveryFail(Exception e)
        {
            ShowAlert(VirtualUI.T.RecoveryFail);
            if (e != null)
            {
                AppConfig.Logger.Error("LoginPR.RecoveryFail", e);
            }
        }

        #endregion
    }
}
