using System;
using System.IO;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using ServiceStack.Text;

namespace Synotec.Mobile.Models
{
    /// <summary>
    /// App-wide settings that outlive a sign-in (server URL, server switches, translation), kept
    /// as JSV in settings.jsv under the app root of AppConfig.FileSystem.
    /// </summary>
    public class AppSettings
    {
        private const string FileName = "settings.jsv";
        private static readonly object _fileLock = new object();

        public string ApiServiceUrl { get; set; }

        /// <summary>
        /// Name of the chosen translation, as listed by AppStrings.GetTranslationNames.
        /// </summary>
        public string CurrentTranslation { get; set; }

        public string TranslationETag { get; set; }

        public bool DemoEnabled { get; set; }

        public bool ForgotPasswordEnabled { get; set; }

        public MobileFeatureFlag EnabledFeatures { get; set; }

        public MappingSettings MapSettings { get; set; }

        private static string FilePath => Path.Combine(AppConfig.FileSystem.AppRoot, FileName);

        /// <summary>
        /// A missing or unreadable file gives default settings, so a damaged file cannot stop the
        /// app from starting.
        /// </summary>
        public static AppSettings Load()
        {
            lock (_fileLock)
            {
                try
                {
                    if (AppConfig.FileSystem.FileExists(FilePath))
                        return TypeSerializer.DeserializeFromString<AppSettings>(AppConfig.FileSystem.FileReadText(FilePath, false))
                               ?? new AppSettings();
                }
                catch (Exception ex)
                {
                    AppConfig.Logger?.Error("AppSettings.Load", ex);
                }
                return new AppSettings();
            }
        }

        /// <summary>
        /// Writes the whole object, replacing the file; callers on any thread may save.
        /// </summary>
        public void Save()
        {
            lock (_fileLock)
            {
                AppConfig.FileSystem.DirectoryCreate(AppConfig.FileSystem.AppRoot);
                AppConfig.FileSystem.FileWriteText(FilePath, TypeSerializer.SerializeToString(this), false);
            }
        }
    }
}
