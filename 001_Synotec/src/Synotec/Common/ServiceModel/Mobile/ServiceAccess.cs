using Synotec.Mobile;

namespace Synotec.Common.ServiceModel.Mobile
{
    /// <summary>
    /// Builds the AccessKey that every app-server call carries: device id, provider id, user id,
    /// app version and app code joined by '|', e.g.
    /// "0f8fad5b-d9cb-469f-a165-70867728950e|12|345|2.4.1|APPRAZR". The key is neither signed nor
    /// encrypted; the server reads the device, provider and user from it.
    /// </summary>
    public static class ServiceAccess
    {
        private const string APP_CODE = "APPRAZR";

        /// <summary>
        /// AppConfig.AppVersion with everything but ASCII letters, digits and dots removed, so it
        /// can neither split the key's fields nor need escaping in a URL. "0" when unknown.
        /// </summary>
        public static string AppVersionSafe
        {
            get
            {
                var version = new string((AppConfig.AppVersion ?? string.Empty)
                    .Where(c => char.IsAsciiLetterOrDigit(c) || c == '.').ToArray());
                return version.Length > 0 ? version : "0";
            }
        }

        /// <summary>
        /// For calls made before a provider is known.
        /// </summary>
        public static string MakeAccessKey()
        {
            return MakeAccessKey(0);
        }

        /// <summary>
        /// Device and user come from the signed-in user. With no user, the device's own id and
        /// user 0 are used.
        /// </summary>
        public static string MakeAccessKey(int providerId)
        {
            var user = AppConfig.User;
            var deviceId = user != null ? user.DeviceIdPlain : AppConfig.DeviceInfo.GetDeviceId();
            return MakeAccessKey(deviceId.ToString(), providerId.ToString(), (user?.Id ?? 0).ToString(),
                AppVersionSafe, APP_CODE);
        }

        public static string MakeAccessKey(string deviceId, string providerId, string userId, string appVersion, string appCode)
        {
            return string.Join("|", deviceId, providerId, userId, appVersion, appCode);
        }
    }
}
