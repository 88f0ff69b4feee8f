/*
 * Presenter for a settings page. It copies the signed-in user's profile into a local AppUser
 * model, binds page controls to that model and to the stored user flags, and writes each toggled
 * flag back with Upsert. The page bindings read User and the _can flags, which InitialiseModel
 * sets. A password change goes through a server call: success updates the stored user and
 * provider, and a policy failure is mapped to a rule-specific message. OnResume and the sync
 * actions rebuild the upload-status text from the last content check time and the pending transfer
 * counts.
 */
using System;
using System.Linq;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using Synotec.Mobile.UI;
using Synotec.Mobile.Workers;
using ServiceStack;

namespace Synotec.Mobile.Presenters
{
    public class SettingsPR : PagePresenterBase<object, SettingsVPage>
    {
        public SettingsPR()
        {
            Title = T.Settings;
        }

        protected override void InitialiseModel(object[] parameters)
        {
            // User is a separate copy of a few profile fields. Typed passwords land here, not in
            // AppConfig.User, which gets the new password only after the server accepts it.
            User = new AppUser
            {
                Id = AppConfig.User.Id,
                FirstName = AppConfig.User.FirstName,
                LastName = AppConfig.User.LastName,
                EmailAddress = AppConfig.User.EmailAddress,
                LoginId = AppConfig.User.LoginId,
            };
            // Demo users, or a config flag, hide the whole change-password section.
            _canChangePassword = !AppConfig.User.IsDemoUser && !P.Config.DisablePassChange;
            _canRememberAnswers = !P.Config.DisableRememberAnswers;
            // When config disables remembering, the stored flag is forced off here. It is not
            // saved with Upsert at this point.
            if (!_canRememberAnswers)
                AppConfig.User.RememberAnswers = false;
        }

        protected override void InitialisePage()
        {
            base.InitialisePage();

            SettingsVPage p = Page;

            p.FirstName.TextFn = v => User.FirstName;
            p.LastName.TextFn = v => User.LastName;
            // Falls back to the email address when LoginId is null.
            p.LoginId.TextFn = v => User.LoginId ?? User.EmailAddress;

            p.ChangePasswordLayout.VisibleFn = v => _canChangePassword;
            p.ChangePasswordLabel.Set(tapped: ShowPasswordPolicyDialog);
            // The icon shows only when a policy type exists, the same condition under which
            // ShowPasswordPolicyDialog returns early.
            p.PasswordPolicyImg.Set(tapped: ShowPasswordPolicyDialog, visibleFn: v => AppConfig.Provider.PasswordPolicy.Type != null);
            // Each keystroke updates the local model, and ChangePasswordTapped validates those
            // values.
            p.NewPassword.Set(textChanged: text => User.Password = text);
            p.ConfirmPassword.Set(textChanged: text => User.ConfirmPassword = text);
            p.ChangePasswordBtn.Set(tapped: ChangePasswordTapped);

            p.ShowScrollbars.Set(AppConfig.ShouldShowScrollBars(),
                change: ShowScrollbarsChecked);

            // Turning the option off saves at once. Turning it on asks first: option 0 (Yes)
            // saves, and any other option unticks the box without saving.
            p.BasicCamera.Set(AppConfig.User.BasicCamera,
                change: (isChecked) =>
                {
                    if (!isChecked)
                    {
                        AppConfig.User.BasicCamera = isChecked;
                        AppConfig.User.Upsert();
                    }
                    else
                    {
                        p.Dialog.Title = T.BasicCamera;
                        p.Dialog.Message = T.BasicCameraHint;
                        p.Dialog.Option1 = T.Yes;
                        p.Dialog.Option2 = T.Cancel;
                        p.Dialog.Option3 = null;
                        p.Dialog.OptionSelected = option =>
                        {
                            if (option == 0)
                            {
                                AppConfig.User.BasicCamera = isChecked;
                                AppConfig.User.Upsert();
                            }
                            else
                            {
                                // The stored flag was never set to true, so only the control needs
                                // reverting.
                                p.BasicCamera.IsChecked = false;
                            }
                        };
                        Page.Dialog.Show();
                    }
                });

            p.RememberAnswersLayout.VisibleFn = v => _canRememberAnswers;
            p.RememberAnswers.Set(AppConfig.User.RememberAnswers,
                change: RememberAnswerChecked);

            p.CloseOnExit.Set(AppConfig.User.CloseOnExit,
                change: CloseOnExitChecked);

            // The language section shows only when there is more than one translation.
            p.LanguageLayout.VisibleFn = v => T.GetTranslationNames().Count > 1;
            p.LanguagePicker.Set(selectedIndex: T.GetTranslationNames().IndexOf(AppConfig.Settings.CurrentTranslation),
                itemsFn: v =>
                {
                    var pickerItems = new System.Collections.Generic.List<VPickerItem>();
                    var index = 0;
                    foreach (var lang in T.GetTranslationNames())
                    {
                        pickerItems.Add(new VPickerItem { Selected = lang == AppConfig.Settings.CurrentTranslation, Index = index++, Text = lang });
                    }
                    return pickerItems;
                }, selectionChanged: (idx, sel) =>
                {
                    // Ignores no selection (-1) and reselecting the active language. Otherwise it
                    // switches translation and refreshes the whole page so every text binding
                    // reloads.
                    if (sel > -1 && sel != T.GetLanguageIndex())
                    {
                        T.SetTranslation(sel);
                        Page.UpdateUI();
                    }
                });

            p.UploadStatus.TextFn = v => UploadStatus;
            p.ForceSyncBtn.Tapped = ForceSyncTapped;
            p.LogOutBtn.Tapped = () =>
            {
                AppConfig.Recorder?.ResumeAfterLogin(true);
                AppConfig.Navigation.LogOut(doSend: true);
            };
        }

        protected override void InitialiseNavBar()
        {
            base.InitialiseNavBar();
            VPage.NavBar.SyncStatusBanner.Excluded = false;
        }

        /// <summary>
        /// The base nav-bar force-sync is off for this page, which has its own ForceSyncBtn.
        /// </summary>
        protected override bool CanShowForceSync => false;

        public override void OnResume()
        {
            IsReady = false;
            base.OnResume();
            SetUploadStatus();
            Page.UpdateUI();
            IsReady = true;
        }

        private AppUser User { get; set; }

        string UploadStatus { get; set; }

        private void ShowPasswordPolicyDialog()
        {
            if (AppConfig.Provider.PasswordPolicy.Type == null)
                return;

            var policyType = AppConfig.Provider.PasswordPolicy.Type;
            Page.Dialog.Title = T.PasswordPolicy;
            // The message is the description and the requirements joined by a blank line, with
            // MinChars and MaxChars substituted. Unrecognised types use the basic texts.
            Page.Dialog.Message = (policyType switch
            {
                PasswordPolicyType.NIST_SP_800_63 => AppStrings.Current.PasswordPolicyNIST_SP_800_63Desc + "\n\n" + AppStrings.Current.PasswordPolicyNIST_SP_800_63Requirements,
                PasswordPolicyType.OWASP_2017 => AppStrings.Current.PasswordPolicyOWASP_2017Desc + "\n\n" + AppStrings.Current.PasswordPolicyOWASP_2017Requirements,
                _ => AppStrings.Current.PasswordPolicyBasicDesc + "\n\n" + AppStrings.Current.PasswordPolicyBasicRequirements,
            }).FormatSafe(AppConfig.Provider.PasswordPolicy.MinChars, AppConfig.Provider.PasswordPolicy.MaxChars);
            Page.Dialog.Option1 = T.Ok;
            Page.Dialog.Show();
        }

        private void ShowScrollbarsChecked(bool isChecked)
        {
            AppConfig.User.ShowScrollbars = isChecked;
            AppConfig.User.Upsert();
            // Each VScrollLayout under the page is toggled, so the change shows without reopening
            // the page.
            foreach (VScrollLayout vScrollLayout in Page.ChildrenOfTypeRecurse<VScrollLayout>())
            {
                vScrollLayout.ToggleVerticalScrollbar();
            }
        }

        private void CloseOnExitChecked(bool isChecked)
        {
            if (!isChecked)
            {
                AppConfig.User.CloseOnExit = isChecked;
                AppConfig.User.Upsert();
            }
            else
            {
                Page.Dialog.Title = T.CloseOnExit;
                Page.Dialog.Message = T.CloseOnExitConfirm;
                Page.Dialog.Option1 = T.Confirm;
                Page.Dialog.Option2 = T.Cancel;
                Page.Dialog.OptionSelected = option =>
                {
                    // Option 1 (Cancel) reverts the box. The stored value is then read back from
                    // the control, so Confirm saves true and Cancel saves false.
                    if (option == 1) //No
                        Page.CloseOnExit.IsChecked = !isChecked;
                    AppConfig.User.CloseOnExit = Page.CloseOnExit.IsChecked;
                    AppConfig.User.Upsert();
                };
                Page.Dialog.Show();
            }
        }

        private void RememberAnswerChecked(bool isChecked)
        {
            AppConfig.User.RememberAnswers = isChecked;
            AppConfig.User.Upsert();

            // Turning remembering off deletes each form's remembered instance XML, if present, and
            // its remembered-files directory. A null form list skips this.
            if (!AppConfig.User.RememberAnswers)
            {
                // Clear existing form answers
                var formScreens = Screen.GetAll<FormScreen>(ScreenType.Form);
                if (formScreens != null)
                {
                    foreach (var form in formScreens)
                    {
                        if (AppConfig.FileSystem.FileExists(form.RememberedInstanceXmlPath))
                            AppConfig.FileSystem.FileDelete(form.RememberedInstanceXmlPath);

                        AppConfig.FileSystem.DirectoryDelete(form.RememberedFilesDirectoryPath);
                    }
                }
            }
        }

        private bool _canChangePassword = true;
        private bool _canRememberAnswers = true;
        private string _appRecordingName = string.Empty;

        private void ChangePasswordTapped()
        {
            // Validation runs on the local model. On failure the errors are shown and no server
            // call is made.
            if (!User.ValidateAll())
            {
                ShowAlert(User.GetAllErrors());
            }
            else
            {
                SetBusy(true, busyMessage: T.UpdatingPasswordOnServer);

                WebServiceCaller.UpdateUserAsync(AppConfig.User, null, User.Password,
                    (r, s) =>
                    {
                        SetBusy(false);
                        // The server response is applied first, then the new password, and the
                        // result is saved in one Upsert.
                        AppConfig.User.FromLoginTx(r);
                        AppConfig.User.ApplyNewPassword(User.Password);
                        AppConfig.User.Upsert();

                        // Provider has been changed on the server.
                        if (r.Provider != null)
                            Provider.FromDownload(r.Provider);

                        ShowInfoMessage(T.SavedChangePassword);
                    },
                    e =>
                    {
                        SetBusy(false);
                        
                        // A policy error is recognised either on the exception itself or on its
                        // innermost exception. A missing rule in the metadata yields null, which
                        // ShowPasswordPolicyErrorFromMeta turns into the generic message.
                        if (e is ServiceStack.WebServiceException wseDirect
                            && wseDirect.ErrorCode == "PasswordPolicyException")
                        {
                            ShowPasswordPolicyErrorFromMeta(wseDirect.ResponseStatus?.Meta?["PasswordPolicyRule"]?.ToString());
                        }
                        else if (ServiceStack.LicenseUtils.GetInnerMostException(e) is ServiceStack.WebServiceException wseInner
                                 && wseInner.ErrorCode == "PasswordPolicyException")
                        {
                            ShowPasswordPolicyErrorFromMeta(wseInner.ResponseStatus?.Meta?["PasswordPolicyRule"]?.ToString());
                        }
                        else
                        {
                            ShowAlert(T.CouldNotChangePassword);
                        }
                    }, null, AppConfig.Provider.Id);
            }
        }

        protected override void SyncStatusBarTapped()
        {
            SetBusy(true, busyMessage: T.CheckingForUpdates);
            TransferWorker.CheckForUpdates(() =>
            {
                // If Page is null by the time the update check completes, the callback leaves the
                // UI alone.
                if (Page == null)
                    return;
                SetBusy(false);
                AppConfig.Recorder?.RecordAppState(true);
                SetSyncStatusMessage();
                SetUploadStatus();
                Page.UpdateUI();
            });
        }

        private void ForceSyncTapped()
        {
            SetBusy(true, busyMessage: T.CheckingForUpdates);
            TransferWorker.CheckForUpdates(() =>
            {
                if (Page == null)
                    return;
                SetBusy(false);
                AppConfig.Recorder?.RecordAppState(true);
                SetSyncStatusMessage();
                SetUploadStatus();
                Page.UpdateUI();
            });
            // These run right after the check starts, without waiting for its callback.
            FileLoader.ClearCache();
            VirtualUI.D.RestartNotificationPolling();
        }

        public void SetUploadStatus()
        {
            UploadStatus = string.Empty;

            // The date line appears only when the last content check is later than SystemStart. It
            // uses the configured date format, or "dd-MMM-yyyy HH:mm", in local time, and ends
            // with a newline so the pending text sits below it.
            if ((AppConfig.User?.LastContentCheck ?? default) > DateUtils.SystemStart)
            {
                var format = (P.Config.DateFormat.HasValue() ? P.Config.GetDateTimeFormat() : "dd-MMM-yyyy HH:mm");
                var checkTime = (AppConfig.User?.LastContentCheck ?? CoreTime.UtcNow);
                UploadStatus = $"{T.LastSyncedAt.FormatWith(checkTime.ToLocalTime().ToString(format))}\n";
            }

            // The file count is pending upload files plus FormEntryFileUp transfers not yet
            // complete. The data count includes every FormEntry and TaskUpdate transfer, whatever
            // its status.
            int transferCount = FileUploader.GetPendingUploadFiles()?.Count ?? 0;
            transferCount += Transfer.Get(TransferType.FormEntryFileUp)?.Where(t => t.TransferStatus != TransferStatus.Complete)?.Count() ?? 0;
            int telephonyCount = Transfer.Get(TransferType.FormEntry)?.Count ?? 0;
            telephonyCount += Transfer.Get(TransferType.TaskUpdate)?.Count ?? 0;

            if (transferCount > 0 || telephonyCount > 0)
            {
                // SyncPending holds two bracketed "singular|plural" choices. The first is picked
                // by telephonyCount and the second by transferCount, then {0} and {1} are filled
                // in. For example, "{0} [result|results], {1} [file|files]" with counts 1 and 3
                // becomes "1 result, 3 files".
                const string pattern = @"\[(.+?\|.+?)\]";
                var formResultPlurals = System.Text.RegularExpressions.Regex.Match(T.SyncPending, pattern)?.Groups[1]?.Value?.Split('|');
                var dataPattern = T.SyncPending.Replace(System.Text.RegularExpressions.Regex.Match(T.SyncPending, pattern)?.Value, telephonyCount == 1 ? formResultPlurals[0] : formResultPlurals[1]);
                var fileTransferPlurals = System.Text.RegularExpressions.Regex.Match(dataPattern, pattern)?.Groups[1]?.Value?.Split('|');
                dataPattern = dataPattern.Replace(System.Text.RegularExpressions.Regex.Match(dataPattern, pattern)?.Value, transferCount == 1 ? fileTransferPlurals[0] : fileTransferPlurals[1]);
                UploadStatus += dataPattern.FormatWith(telephonyCount, transferCount);
            }
            else
            {
                UploadStatus += T.SyncNoPending;
            }

            Page.UploadStatus.UpdateUI();
        }

        private void ShowPasswordPolicyErrorFromMeta(string rawRule)
        {
            // An unparseable rule, or a provider without a policy, gives the generic failure
            // message.
            if (!Enum.TryParse(rawRule, out PasswordPolicyRule rule)
                || AppConfig.Provider?.PasswordPolicy == null)
            {
                ShowAlert(T.CouldNotChangePassword);
                return;
            }

            // The length messages include the provider's limits. Any other rule value falls back
            // to the generic text.
            string message = rule switch
            {
                PasswordPolicyRule.Required => T.PasswordRequired,
                PasswordPolicyRule.MinLength => T.PasswordMinLength.FormatSafe(AppConfig.Provider.PasswordPolicy.MinChars),
                PasswordPolicyRule.MaxLength => T.PasswordMaxLength.FormatSafe(AppConfig.Provider.PasswordPolicy.MaxChars),
                PasswordPolicyRule.CharacterRepeat => T.PasswordCharacterRepeat,
                PasswordPolicyRule.PolicyRequirement => T.PasswordPolicyRequirement,
                PasswordPolicyRule.TooCommon => T.PasswordTooCommon,
                PasswordPolicyRule.Reuse => T.PasswordReuse,
                _ => T.CouldNotChangePassword
            };

            ShowAlert(message);
        }
    }
}
