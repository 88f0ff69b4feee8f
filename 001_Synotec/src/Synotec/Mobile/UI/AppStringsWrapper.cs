using Synotec.Common;

namespace Synotec.Mobile.UI
{
    /// <summary>
    /// The app's strings on the device: the server's translations are kept in a file under the
    /// app root, and the chosen translation in the app settings (CurrentTranslation).
    /// </summary>
    public class AppStringsWrapper : AppStrings
    {
        private const string TranslationsFileName = "translations.jsv";

        protected override string ReadTranslationJsv()
        {
            // Set before AppConfig.Initialise: until the file system is there, nothing is read.
            var fileSystem = AppConfig.FileSystem;
            if (fileSystem?.AppRoot == null)
                return null;

            var path = Path.Combine(fileSystem.AppRoot, TranslationsFileName);
            return fileSystem.FileExists(path) ? fileSystem.FileReadText(path, false) : string.Empty;
        }

        protected override void WriteTranslationJsv(string jsv)
        {
            var fileSystem = AppConfig.FileSystem;
            fileSystem.FileWriteText(Path.Combine(fileSystem.AppRoot, TranslationsFileName), jsv, false);
        }

        protected override string SelectedTranslation
        {
            get => AppConfig.Settings?.CurrentTranslation;
            set
            {
                AppConfig.Settings.CurrentTranslation = value;
                AppConfig.Settings.Save();
            }
        }
    }
}
