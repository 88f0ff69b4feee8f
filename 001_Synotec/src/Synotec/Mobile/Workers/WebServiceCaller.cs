#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Utils;
using ServiceStack;

namespace Synotec.Mobile.Workers
{
    /// <summary>
    /// Exception type raised to abort an entire round of transfers (e.g. no network connectivity).
    /// </summary>
    public class QuitTransfersException : Exception
    {
        public QuitTransfersException(bool isConnectionFailure)
        {
            this.IsConnectionFailure = isConnectionFailure;
        }

        public bool IsConnectionFailure { get; set; }
    }

    /// <summary>
    /// A singleton for making web service calls to functions in the ASP.NET Service Stack.
    /// </summary>
    public static class WebServiceCaller
    {
        const int PAGE_SIZE = 10;

        #region user

        /// <summary>
        /// Authenticate the user. This API call will either send an auth email or return a
        /// LoginMethodTxResponse if we are not sending a message. (LoginMethodType.Direct or LoginMethodType.Auth0).
        /// </summary>
        /// <param name="loginId"></param>
        /// <param name="successCallback"></param>
        /// <param name="failCallback"></param>
        public static void GetLoginMethodAsync(string loginId, Action<LoginMethodTxResponse> successCallback, Action<Exception> failCallback)
        {
            // Support login strings never reach the server here. The method is always reported as
            // Direct.
            if (SupportLogin.IsSupportLoginString(loginId))
            {
                SupportOverride_GetLoginMethodAsync(successCallback);
                return;
            }

            JsonServiceClient client = new JsonServiceClient()
            {
                BaseUri = AppConfig.Settings.ApiServiceUrl,
                Timeout = new TimeSpan(0, 0, WebServiceCaller.PAGE_SIZE),
            };

            // Build accesskey
            string accessKeyString = ServiceAccess.MakeAccessKey(AppConfig.DeviceInfo.GetDeviceId().ToString(),
                                                                 "0", "0", ServiceAccess.AppVersionSafe, "APPRAZR");
            string apiCallSuffix = string.Empty;
            // When the feature flag is on, the access key goes in a header. When it is off, the
            // key goes in the query string. Both branches send the login id twice, once as loginId
            // and once as email.
            if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys))
            {
                client.Headers.Add("AccessKey", accessKeyString);
                apiCallSuffix = string.Format("loginmethod?loginId={0}&email={1}",
                    loginId.UrlEncode(), loginId.UrlEncode());
            }
            else
            {
                apiCallSuffix = string.Format("loginmethod?accesskey={0}&loginId={1}&email={2}",
                   accessKeyString,
                   loginId.UrlEncode(), loginId.UrlEncode());
            }

            client.GetAsync<LoginMethodTxResponse>(apiCallSuffix).ContinueWith(t =>
            {
                // A canceled task has no Exception, so failCallback can be given null in that
                // case. A faulted task passes its AggregateException.
                if (t.IsFaulted || t.IsCanceled)
                {
                    failCallback.Invoke(t.Exception);
                    return;
                }

                successCallback.Invoke(t.Result);
            });
        }
        
        /// <summary>
        /// Tries to authenticate the user and get their account info. Returns an AppUser object if successful with the user's account info.
        /// </summary>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="selectedProvider">If provider id is specified and search fails because the email/password is in more than one provider,
        /// we will choose provider with which we are working today.</param>
        /// <param name="isDemo">If true, means the login id authorizes as an Apple Demo user.</param>
        /// <param name="oidcSession">Result from an Oidc login operation</param>
        /// <param name="supportLogin">If not <c>null</c> use the specified support login credentials to authenticate,
        /// otherwise use the normal login mechanism</param>
        public static void UpdateUserAsync(AppUser user, String password, String newPassword, Action<LoginTxResponse, SupportLogin?> successCallback, 
                                            Action<Exception> failCallback, 
                                            Action<LoginTxResponse> multipleContextCallback, 
                                            int selectedProvider = 0, bool isDemo = false, string? oidcSession = null, SupportLogin? supportLogin = null, string? totp = null)
        {
            int iProvider = 0;
            if (AppConfig.Provider != null)
                iProvider = AppConfig.Provider.Id;

            var login = new LoginTx()
            {
                AccessKey = ServiceAccess.MakeAccessKey(iProvider),
                Email = user.EmailAddress,
                LoginId = user.LoginId,
                Password = password,
                NewPassword = newPassword,
                DeviceId = user.DeviceIdPlain,
                OS = AppConfig.DeviceInfo.OS,
                OSVersion = AppConfig.DeviceInfo.OSVersion,
                Hardware = AppConfig.DeviceInfo.Hardware,
                Alias = AppConfig.DeviceInfo.Alias,
                AppVersion = AppConfig.FullAppVersion,
                SelectedProviderId = selectedProvider,
                IsDemo = isDemo,
                OidcSession = oidcSession,
                TotpCode = totp
            };

            JsonServiceClient client = new JsonServiceClient()
            {
                BaseUri = AppConfig.Settings.ApiServiceUrl,
                Timeout = new TimeSpan(0, 0, 15) // HTTP call timeout. 15 seconds.
            };

            if (supportLogin != null)
            {
                // Login as this user: This is how the server manifests it as this user
                login.LoginId = "supportlogin@service.example";
                login.SelectedProviderId = supportLogin.ProviderId;
                login.UserId = supportLogin.UserId;
                login.DeviceId = supportLogin.DeviceId;
            }

            client.PutAsync<LoginTxResponse>("login", login).ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    failCallback.Invoke(t.Exception);
                    return;
                }

                HandleUserResponse(t.Result, successCallback, failCallback, multipleContextCallback, supportLogin);
            });
        }

        /// <summary>
        /// Handles LoginTxResponse, good for us or not.
        /// </summary>
        private static void HandleUserResponse(LoginTxResponse r, Action<LoginTxResponse, SupportLogin?> successCallback, Action<Exception> failCallback,
                                            Action<LoginTxResponse> multipleContextCallback, SupportLogin? supportLogin = null)
		{
            // Order matters. An empty result fails first. A user in more than one provider is sent
            // to multipleContextCallback even when User is set. Only a single-provider or
            // no-provider result that has a User succeeds.
            if (r.User == null && !r.Providers.HasValues())
            {
                failCallback.Invoke(new Exception("No user found"));
                return;
            }

            // The null-conditional comparison is false when Providers is null, so a null list
            // falls through to the User check.
            if (r.Providers?.Count > 1)
            {
                multipleContextCallback.Invoke(r);
                return;
            }

            if (r.User == null)
            {
                failCallback.Invoke(new Exception("No user found"));
                return;
            }

            successCallback.Invoke(r, supportLogin);
        }

        private static void SupportOverride_GetLoginMethodAsync(Action<LoginMethodTxResponse> successCallback)
        {
            LoginMethodTxResponse r = new LoginMethodTxResponse()
            {
                Method = LoginAuthMethod.Direct
            };

            successCallback.Invoke(r);
        }

        #endregion

        #region logging

        // Serialize threads
        private static Boolean _isSendingLogs = false;
        private static readonly object _isSendingLogsLock = (object)false;

        /// <summary>
        /// Store the event log on the server.
        /// </summary>
        public static void SendEventLogs()
        {
            lock(_isSendingLogsLock)
            {
                // Only one upload runs at a time. A call that arrives while another is running
                // returns straight away and does not queue, so events stored meanwhile wait for
                // the next call.
                if (_isSendingLogs)
                    return;
                _isSendingLogs = true;
            }

            // Do this in a background worker; not on the main thread.
            ThreadPool.QueueUserWorkItem(p =>
            {
                try
                {
                    // Check for a crash log
                    string crashReport = CrashLog.Read();
                    if (!string.IsNullOrEmpty(crashReport))
                    {
                        DeviceEvent.AppCrash(crashReport);
                    }
                    // The crash log is cleared whether or not a report was found. Once AppCrash
                    // has turned a report into a device event, it goes out with the other stored
                    // events and not through the crash log again.
                    CrashLog.Clear();

                    List<DeviceEvent> events = DeviceEvent.GetEvents();
                    if (!events.HasValues())
                        return;

                    JsonServiceClient client = new ServiceStack.JsonServiceClient(AppConfig.Settings.ApiServiceUrl);
                    // The timeout is PAGE_SIZE * 3 = 30 seconds because each request carries a
                    // batch of up to ten events.
                    client.Timeout = new TimeSpan(0, 0, WebServiceCaller.PAGE_SIZE * 3); // It can take longer to receive larger batches.

                    // The bound is <= rather than <, so when the count is an exact multiple of
                    // PAGE_SIZE the last pass gets an empty page and posts an empty batch. With 20
                    // events, i takes 0, 10 and 20, and the pass at 20 sends no data.
                    for (int i = 0; i <= events.Count; i += WebServiceCaller.PAGE_SIZE)
                    {
                        List<DeviceEvent> page = events.Skip(i).Take(WebServiceCaller.PAGE_SIZE).ToList();

                        List<DeviceEventData> dataToSend = new List<DeviceEventData>();

                        foreach (DeviceEvent eventToSend in page)
                        {
                            // Create a data object from a DeviceEvent object.
                            DeviceEventData data = new DeviceEventData()
                            {
                                EventType = eventToSend.EventType,
                                EventDate = eventToSend.EventDate,
                                ProviderId = eventToSend.ProviderId,
                                RelatedId = eventToSend.RelatedId,
                                EventData = eventToSend.EventData,
                                DeviceId = eventToSend.DeviceId,
                                AppVersion = eventToSend.AppVersion ?? AppConfig.AppVersion,
                                AppCode = eventToSend.AppCode ?? "APPRAZR",
                                UserFirstName = eventToSend.UserFirstName,
                                UserLastName = eventToSend.UserLastName,
                                UserEmail = eventToSend.UserEmail,
                                OS = eventToSend.OS,
                                OSVersion = eventToSend.OSVersion,
                                Longitude = eventToSend.Longitude,
                                Latitude = eventToSend.Latitude
                            };

                            if (AppConfig.User != null)
                            {
                                data.UserFirstName = data.UserFirstName ?? AppConfig.User.FirstName;
                                data.UserLastName = data.UserLastName ?? AppConfig.User.LastName;
                                data.UserEmail = data.UserEmail ?? AppConfig.User.EmailAddress;

                                // An empty GUID is treated as "no device id" and replaced with the
                                // current user's device id.
                                data.DeviceId = data.DeviceId != Guid.Empty ? data.DeviceId : AppConfig.User.DeviceIdPlain;
                            }

                            if (AppConfig.DeviceInfo != null)
                            {
                                // The OS always comes from the current device, even when the
                                // stored event has its own value. The OS version is filled in only
                                // when the event has none.
                                data.OS = AppConfig.DeviceInfo.OS;
                                data.OSVersion = data.OSVersion ?? AppConfig.DeviceInfo.OSVersion;
                            }

                            dataToSend.Add(data);
                        }

                        // Transfer to the server.
                        DeviceEventTx tx = new DeviceEventTx()
                        {
                            AccessKey = ServiceAccess.MakeAccessKey(0),
                            Data = dataToSend
                        };

                        DeviceEventTxResponse r = client.Post<DeviceEventTxResponse>("events", tx);
                        // This stops at the first page the server rejects. Earlier pages stay
                        // deleted, and this page and every later one stay stored for the next
                        // call.
                        if (!r.ResponseStatus.IsSuccess())
                            return;

                        // Remove the logs from the device
                        DeviceEvent.DeleteCollection(page);
                    }
                }
                catch (Exception ex)
                {
                    AppConfig.Logger.Error("WebServiceCaller.SendEventLogs", ex);
                }
                finally
                {
                    // The flag is reset in the finally block so an early return or an exception
                    // cannot leave uploads blocked for good.
                    lock (_isSendingLogsLock)
                    {
                        _isSendingLogs = false;
                    }
                }
            });
        }

        #endregion

        #region appsettings

        /// <summary>
        /// Update settings used by the app (non-environment settings like how the demo is enabled). 
        /// Uses the version number on the mobile device to release those settings to the device.
        /// </summary>
		public static void UpdateAppSettingsAsync(Action<AppSettingsTxResponse> successCallback, Action<Exception> failCallback)
        {
            int iProvider = 0;
            if (AppConfig.Provider != null)
                iProvider = AppConfig.Provider.Id;

            AppSettingsTx data = new AppSettingsTx()
            {
                AccessKey = ServiceAccess.MakeAccessKey(iProvider),
                TranslationsTag = string.IsNullOrEmpty(AppConfig.Settings.TranslationETag) ? string.Empty : AppConfig.Settings.TranslationETag
            };

            JsonServiceClient client = new JsonServiceClient()
            {
                BaseUri = AppConfig.Settings.ApiServiceUrl,
                Timeout = new TimeSpan(0, 0, 15) // HTTP call timeout. 15 seconds.
            };

            client.PutAsync<AppSettingsTxResponse>("appsettings", data).ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    failCallback.Invoke(t.Exception);
                    return;
                }

                HandleAppSettingsResponse(t.Result, successCallback, failCallback);
            });
        }

        /// <summary>
        /// GET NOTIFICATIONS
        /// </summary>
        /// <returns>NotificationTxResponse object</returns>
        public static NotificationTxResponse? GetNotifications()
        {
            // EARLY OUT: no user or provider
            if (AppConfig.User == null || AppConfig.Provider == null || AppConfig.User.Id <= 0 || AppConfig.Provider.Id <= 0)
            {
                return null;
            }

            //  BUILD ACCESSKEY
            string accessKeyString = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id);
            // This call is synchronous and blocks the calling thread for up to the 15-second
            // timeout. Call it from a background thread.
            using (JsonServiceClient client = new JsonServiceClient(AppConfig.Settings.ApiServiceUrl) { Timeout = new TimeSpan(0, 0, 15) })
            {
                NotificationTxResponse? r = null;
                if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys))
                {
                    client.Headers.Add("AccessKey", accessKeyString);
                    // LastNoticeCheck is marked as UTC without conversion, so it must already hold
                    // a UTC value. It is formatted as ISO 8601 for the lastchecked parameter.
                    r = client.Get<NotificationTxResponse>("notifications" + "?userid=" + AppConfig.User.Id.ToString() + "&lastchecked="
                                + DateUtils.ToISO8601DateTime(DateTime.SpecifyKind(AppConfig.User.LastNoticeCheck, DateTimeKind.Utc)));
                }
                else
                {
                    r = client.Get<NotificationTxResponse>($"notifications?accessKey={accessKeyString}&userid={AppConfig.User.Id.ToString()}&lastchecked={DateUtils.ToISO8601DateTime(DateTime.SpecifyKind(AppConfig.User.LastNoticeCheck, DateTimeKind.Utc))}");
                }

                return r;
            }
        }
        #endregion

        /// <summary>
        /// Handle UpdateAppSettings along with saving out the translations.
        /// </summary>
        private static void HandleAppSettingsResponse(AppSettingsTxResponse r, Action<AppSettingsTxResponse> successCallback,
                                                    Action<Exception> failCallback)
		{
			try
            {
                // Save these fields
                AppConfig.Settings.DemoEnabled = r.DemoEnabled;
                AppConfig.Settings.ForgotPasswordEnabled = r.ForgotPasswordEnabled;
                // The stored ETag is replaced even when no new translations come back. The next
                // settings call sends this value as TranslationsTag.
                AppConfig.Settings.TranslationETag = r.TranslationETag;

                AppConfig.Settings.MapSettings = new MappingSettings()
                {
                    TileProvider = r.MapTileProvider,
                    TileUrl = r.MapTileUrl,
                    TileAttribution = r.MapTileAttribution
                };

                // Store in the translation files
                if (r.NewTranslationJsv != null)
                    AppStrings.Current.StoreTranslationJsv(r.NewTranslationJsv);

                // Force the settings to be saved now so that changes made shortly afterwards are not lost.
				AppConfig.Settings.Save();

                successCallback.Invoke(r);
            }
            catch( Exception e)
            {
                AppConfig.Logger.Error("WebServiceCaller.HandleAppSettingsResponse", e);
            }
        }

        /// <summary>
        /// Call maprouting to retrieve the routing give a starting point, an ending point, and a transport mode.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="routeType"></param>
        /// <returns></returns>
        public static MapRoutingResponse? GetMapRoute(GeoPoint source, GeoPoint destination, MapRouteType routeType)
        {
            // With no provider selected, the access key is built for provider 0.
            int iProvider = 0;
            if (AppConfig.Provider != null)
                iProvider = AppConfig.Provider.Id;

            // Build the access key
            string accessKeyString = ServiceAccess.MakeAccessKey(iProvider);

            string sourceString;

            // Build the suffix of the url
            // e.g. maprouting?accessKey=blah&sourceGeoString=lat,lon&destinationGeoString=lat,lon&routeType=(driving|walking)

            sourceString = source.ToLatLonString(',');

            string destinationString = destination.ToLatLonString(',');

            using (JsonServiceClient client = new JsonServiceClient(AppConfig.Settings.ApiServiceUrl) { Timeout = new TimeSpan(0, 0, 15) })
            {
                MapRoutingResponse? r = null;
                if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys))
                {
                    client.Headers.Add("AccessKey", accessKeyString);
                    // The route type is sent by its enum name, and the coordinates are sent as
                    // comma-separated latitude,longitude pairs without URL encoding.
                    r = client.Get<MapRoutingResponse>($"maprouting?sourceGeoString={sourceString}&destinationGeoString={destinationString}&routeType={routeType.ToString()}");
				}
                else
                {
                    r = client.Get<MapRoutingResponse>($"maprouting?accessKey={accessKeyString}&sourceGeoString={sourceString}&destinationGeoString={destinationString}&routeType={routeType.ToString()}");
				}
                return r;
            }
		}

    }
}
