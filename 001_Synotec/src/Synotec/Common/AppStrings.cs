/*
 * Supplies every UI text by property name, using the selected translation's text when it has one
 * and the built-in English text otherwise. Translations are loaded lazily from storage through the
 * overridable ReadTranslationJsv and cached in a volatile field. The cache is guarded by a lock
 * that StoreTranslationJsv also takes when it replaces both storage and cache. The chosen
 * translation is kept by name in the overridable SelectedTranslation. GetTranslationNames builds
 * the English-first list that SetTranslation and GetLanguageIndex use to map between list
 * positions and names. Current holds one shared instance that SetCurrent swaps out.
 */
using System.Runtime.CompilerServices;
using ServiceStack.Text;

namespace Synotec.Common
{
    /// <summary>
    /// The texts the app shows. Each property gives the selected translation's text for the
    /// property's name, or its built-in English text when the translation has none. Translations
    /// come from the server as JSV: a map of translation name to a map of property name to text,
    /// e.g. {Español:{Cancel:Cancelar,Ok:Aceptar}}.
    /// </summary>
    public class AppStrings
    {
        /// <summary>
        /// The code this build of the app reports itself by.
        /// </summary>
        public const string AppCode = "APPRAZR";

        /// <summary>
        /// English is always listed first under this name. A stored translation with this same name
        /// is not listed twice. Instead, Get looks its texts up under this key, so server texts
        /// named English take precedence over the built-in ones.
        /// </summary>
        private const string DefaultTranslation = "English";

        /// <summary>
        /// Returned while storage cannot be read yet. It is never assigned to _translations, so the
        /// next read asks storage again.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> NoTranslations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Serialises the lazy load in Translations with StoreTranslationJsv, so a slow load cannot
        /// overwrite a newer store.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null means not loaded yet. Volatile lets the lock-free fast path in Translations see a
        /// map that another thread assigned fully.
        /// </summary>
        private volatile Dictionary<string, Dictionary<string, string>> _translations;
        /// <summary>
        /// Backing value for the default SelectedTranslation. It holds a name, not an index, and is
        /// not guarded by _lock.
        /// </summary>
        private string _selectedTranslation;

        /// <summary>
        /// English texts until the app sets its own strings at startup.
        /// </summary>
        public static AppStrings Current { get; private set; } = new AppStrings();

        /// <summary>
        /// Rejects null, so Current can be read without a null check. Texts already read from the
        /// old instance stay as they were.
        /// </summary>
        public static void SetCurrent(AppStrings strings)
        {
            Current = strings ?? throw new ArgumentNullException(nameof(strings));
        }

        #region Translations

        /// <summary>
        /// English first, then the stored translations in the order the server sent them.
        /// </summary>
        public List<string> GetTranslationNames()
        {
            // Putting English at index 0 makes SetTranslation(0) always select it, whatever the
            // server sends.
            var names = new List<string> { DefaultTranslation };
            // Drops a stored English key so it is not listed twice. For example, keys Español,
            // English, Français give the list English, Español, Français.
            names.AddRange(Translations.Keys.Where(name => name != DefaultTranslation));
            return names;
        }

        /// <summary>
        /// The name of the translation in use: the selected one while it is stored, else English.
        /// </summary>
        public string GetLanguage()
        {
            // Read once, so the check and the result use the same name even if an override reads
            // it from storage or it changes in between.
            var selected = SelectedTranslation;
            // A selection that the last store no longer contains falls back to English. The
            // selection itself is not cleared, so it applies again once a later store brings that
            // translation back.
            return selected != null && Translations.ContainsKey(selected) ? selected : DefaultTranslation;
        }

        /// <summary>
        /// GetLanguage returns English or a stored non-English key, and both are in
        /// GetTranslationNames. For example, names English, Español with Español selected give 1.
        /// </summary>
        public int GetLanguageIndex()
        {
            // The list and the language are each built from Translations separately. A store that
            // runs between the two calls can therefore shift the result.
            return GetTranslationNames().IndexOf(GetLanguage());
        }

        /// <summary>
        /// Selects the translation at this index of <see cref="GetTranslationNames"/>; an index
        /// outside the list is ignored.
        /// </summary>
        public void SetTranslation(int index)
        {
            // The index refers to this freshly built list. It is only meaningful against the list
            // GetTranslationNames returned since the last store.
            var names = GetTranslationNames();
            // Out-of-range indexes, negative ones included, leave the selection unchanged without
            // any error.
            if (index < 0 || index >= names.Count)
                return;

            // Stores the name rather than the index. A later store that reorders translations
            // keeps the selection, and one that drops it makes GetLanguage fall back to English.
            SelectedTranslation = names[index];
        }

        /// <summary>
        /// Replaces all translations with those of the JSV and stores it. An empty text removes
        /// them all.
        /// </summary>
        public void StoreTranslationJsv(string jsv)
        {
            // Parsing happens before the lock and before writing. If Parse throws, neither storage
            // nor the cache changes, and the lock is not held while deserialising.
            var translations = Parse(jsv);
            lock (_lock)
            {
                // Null is stored as empty text, because ReadTranslationJsv uses null to mean
                // storage cannot be read. Writing inside the lock keeps storage and cache in step.
                WriteTranslationJsv(jsv ?? string.Empty);
                // Set under the same lock that the lazy load checks, so a waiting load sees this
                // map and does not reparse older storage. For example, an empty JSV leaves only
                // English in GetTranslationNames.
                _translations = translations;
            }
        }

        /// <summary>
        /// The stored translations JSV: empty when none are stored, null while the storage cannot
        /// be read yet (it is asked again on the next read).
        /// </summary>
        protected virtual string ReadTranslationJsv()
        {
            // With no storage, translations last only as long as this instance after a store.
            // Startup sees none, so only English is available.
            return string.Empty;
        }

        /// <summary>
        /// The default keeps nothing, so overrides that persist must pair with ReadTranslationJsv
        /// returning the same text.
        /// </summary>
        protected virtual void WriteTranslationJsv(string jsv)
        {
        }

        /// <summary>
        /// The name of the chosen translation, null when none was chosen.
        /// </summary>
        protected virtual string SelectedTranslation
        {
            // The default keeps the choice in memory only, so it is lost with the instance.
            get => _selectedTranslation;
            set => _selectedTranslation = value;
        }

        /// <summary>
        /// Loads on first use. Once loaded, it changes only through StoreTranslationJsv.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> Translations
        {
            get
            {
                // Fast path with no lock. Every read after the first load costs one volatile read.
                var translations = _translations;
                if (translations != null)
                    return translations;

                // Checked again inside the lock, because another thread may have loaded or stored
                // while this one waited.
                lock (_lock)
                {
                    if (_translations == null)
                    {
                        var jsv = ReadTranslationJsv();
                        // Storage is not readable yet. Texts are English until a later read
                        // succeeds, since nothing is cached.
                        if (jsv == null)
                            return NoTranslations;

                        // If Parse throws, the exception reaches whoever read a text property, and
                        // _translations stays null so the next read retries.
                        _translations = Parse(jsv);
                    }

                    return _translations;
                }
            }
        }

        private static Dictionary<string, Dictionary<string, string>> Parse(string jsv)
        {
            // A fresh map on every call, so blank or unparsable input never yields null for
            // callers to check.
            var result = new Dictionary<string, Dictionary<string, string>>();
            // Null, empty or whitespace-only JSV means no translations, without calling the
            // deserializer.
            if (string.IsNullOrWhiteSpace(jsv))
                return result;

            // Deserialises the nested name-to-texts map, for example {Español:{Cancel:Cancelar}}
            // into Español holding Cancel mapped to Cancelar.
            var parsed = TypeSerializer.DeserializeFromString<Dictionary<string, Dictionary<string, string>>>(jsv);
            // Treated the same as blank input.
            if (parsed == null)
                return result;

            foreach (var translation in parsed)
            {
                // Skips blank names and null text maps. Names are trimmed, so " Español" and
                // "Español" land on one key, and the later one in enumeration wins. The inner text
                // maps are kept as parsed, untrimmed.
                if (!string.IsNullOrWhiteSpace(translation.Key) && translation.Value != null)
                    result[translation.Key.Trim()] = translation.Value;
            }

            return result;
        }

        /// <summary>
        /// The translated text of the calling property, or the English one when the translation
        /// in use has no text for it.
        /// </summary>
        protected string Get(string english, [CallerMemberName] string name = null)
        {
            // CallerMemberName supplies the calling property's name as the key, so renaming a
            // property orphans its translations. The English text is used when the language has no
            // map, the key is missing, or the text is null or empty. For example, with Español
            // holding {Cancel:Cancelar}, Cancel gives "Cancelar" and Done gives "Done".
            return Translations.TryGetValue(GetLanguage(), out var texts)
                   && texts.TryGetValue(name, out var text)
                   && !string.IsNullOrEmpty(text)
                ? text
                : english;
        }

        #endregion

        /// <summary>
        /// Each property calls Get on every read and caches nothing, so a new selection or store
        /// shows up on the next read.
        /// </summary>
        public string Accept => Get("Accept");
        public string AcceptFirst => Get("Please accept the task first.");
        public string AccessingNFC => Get("Hold the tag against the device...");
        public string AccountSuspendedMessage => Get("Your account has been suspended. Please contact your administrator.");
        public string ActionError => Get("The action could not be completed.");
        public string AddAnother => Get("Do you want to add another?");
        /// <summary>
        /// Same English text as AddGroupMessage, but a separate key, so a translation can word the
        /// two differently.
        /// </summary>
        public string AddAnotherMessage => Get("Do you want to add another {0}?");
        public string AddGroup => Get("Add another");
        public string AddGroupMessage => Get("Do you want to add another {0}?");
        public string AddGroupTitle => Get("Add {0}");
        public string AddNewRow => Get("Add row");
        /// <summary>
        /// Six composite-format placeholders, {0} to {5}, over four lines. A translation needs the
        /// same indexes for callers' arguments to land in it.
        /// </summary>
        public string AddressDisplay => Get("{0} {1}\n{2}\n{3} {4}\n{5}");
        public string Annotate => Get("Annotate");
        public string AnnotationMouseHint => Get("Click on the image where the annotation should go.");
        public string AnnotationTouchHint => Get("Tap on the image where the annotation should go.");
        public string AnswerInvalid => Get("The answer is not valid.");
        public string AnswerRequired => Get("An answer is required.");
        /// <summary>
        /// Overridable by the server like any other key, so the shown app name can differ per
        /// translation.
        /// </summary>
        public string AppName => Get("Melvilia");
        public string AppRecording => Get("App recording");
        public string AppSettings => Get("App settings");
        public string ApplyingChanges => Get("Applying changes...");
        public string Assigned => Get("Assigned");
        public string AutoCompleteHint => Get("Type to search");
        public string AutoCompleteTask => Get("This task has been completed.");
        public string AutoSaved => Get("Auto-saved");
        public string BarcodeScannerError => Get("The barcode scanner could not be started.");
        public string BasicCamera => Get("Basic camera");
        public string BasicCameraHint => Get("Use the device's basic camera to take photos? Turn this on if the camera does not work well.");
        /// <summary>
        /// The key is the property name as spelled here. A translation must use this exact spelling
        /// or the English text shows.
        /// </summary>
        public string BatteryBannerSubTitile => Get("Tap here to let the app run in the background without battery restrictions.");
        public string CalibrationNeeded => Get("Compass calibration needed: move the device in a figure of eight.");
        public string Cancel => Get("Cancel");
        public string CannotOpenFile => Get("The file cannot be opened.");
        public string CantPrintNoHtmlTemplate => Get("This form has no print template, so it cannot be printed.");
        public string Caption => Get("Caption");
        public string Capture => Get("Capture");
        public string CaptureAudio => Get("Record audio");
        public string CaptureDrawing => Get("Drawing");
        public string CaptureImage => Get("Take photo");
        public string CaptureNew => Get("New drawing");
        public string CaptureVideo => Get("Record video");
        public string CapturingGPS => Get("Capturing GPS location...");
        public string ChangePassword => Get("Change password");
        public string ChangeUser => Get("Change user");
        public string CheckForUpdates => Get("Check for updates");
        public string CheckingForUpdates => Get("Checking for updates...");
        public string CheckingLocation => Get("Checking your location...");
        public string Choose => Get("Choose");
        public string ChooseFile => Get("Choose file");
        public string ChooseHint => Get("Choose...");
        public string ChooseImage => Get("Choose image");
        public string ChooseSound => Get("Choose sound");
        public string ChooseVideo => Get("Choose video");
        public string ClaimBusy => Get("Claiming task...");
        public string ClaimFail => Get("The task could not be claimed. Please try again.");
        public string ClaimRequired => Get("Please claim the task first.");
        public string ClaimSuccess => Get("Task claimed.");
        public string ClaimTask => Get("Claim task");
        public string ClaimedAlready => Get("This task has already been claimed by someone else.");
        public string Clear => Get("Clear");
        public string ClearAll => Get("Clear all");
        public string ClearHistory => Get("Clear all history?");
        public string CloseOnExit => Get("Close on exit");
        public string CloseOnExitConfirm => Get("The app will close when you leave the home screen. Continue?");
        /// <summary>
        /// The key is the property name "Color", while the English text spells it "Colour". Keys
        /// never come from the texts.
        /// </summary>
        public string Color => Get("Colour");
        public string Company => Get("Company");
        public string Complete => Get("Complete");
        public string CompleteTask => Get("Complete task?");
        public string CompletedAt => Get("Completed at");
        public string CompletedBy => Get("Completed by");
        public string Confirm => Get("Confirm");
        public string ConfirmDelete => Get("Delete?");
        public string ConfirmDeleteMessage => Get("Are you sure you want to delete this saved form?");
        public string ConfirmExit => Get("Exit?");
        public string ConfirmExitHistoryMessage => Get("Your changes to this history entry will be lost. Exit anyway?");
        public string ConfirmExitMessage => Get("Are you sure you want to exit?");
        public string ConfirmHistoryExit => Get("Exit history entry?");
        public string ConfirmPassword => Get("Confirm password");
        public string ConfirmationPassword => Get("Confirmation password");
        public string Context => Get("Choose an account");
        public string CouldNotCaptureAudio => Get("The audio could not be recorded.");
        public string CouldNotCaptureImage => Get("The image could not be captured.");
        public string CouldNotCaptureVideo => Get("The video could not be recorded.");
        public string CouldNotChangePassword => Get("The password could not be changed.");
        public string CouldNotChooseAudio => Get("The audio could not be loaded.");
        public string CouldNotChooseVideo => Get("The video could not be loaded.");
        public string CouldNotCropImage => Get("The image could not be cropped.");
        public string CouldNotDisplayImage => Get("The image could not be displayed.");
        public string CouldNotFindARoute => Get("No route could be found.");
        public string CouldNotLogin => Get("Could not sign in. Please check your details and try again.");
        public string CouldNotPlayAudio => Get("The audio could not be played.");
        public string CouldNotPlayVideo => Get("The video could not be played.");
        public string CropImage => Get("Crop image");
        public string CustomTileMalformedUrl => Get("The map tile address is not valid.");
        public string DataSourceUpdateError => Get("The list could not be updated: {0}");
        public string DataSyncStatus => Get("Data sync status");
        public string DataWillUpload => Get("Saved. The data will upload shortly.");
        public string DecimalHint => Get("Enter a number");
        public string Delete => Get("Delete");
        public string DeleteGroupTitle => Get("Delete {0}?");
        public string DeleteRepeat => Get("Delete this entry?");
        public string DemoNotAvailable => Get("The demo is not available at the moment.");
        public string DeviceLimitsMessage => Get("Your account has reached its device limit. Please contact your administrator.");
        public string Distance => Get("Distance");
        public string DocNoLongerAvailable => Get("This document is no longer available.");
        public string Done => Get("Done");
        public string DownloadAuthApp => Get("Download an authenticator app");
        public string Downloading => Get("Downloading...");
        public string DueBy => Get("Due by {0}");
        public string Edit => Get("Edit");
        public string EditRow => Get("Edit row");
        public string EmailHint => Get("name@example.com");
        public string EmailInvalid => Get("Please enter a valid email address.");
        public string EnableGPS => Get("Please turn on location services.");
        public string EndForm => Get("You have reached the end of the form.");
        public string EnterCaption => Get("Enter a caption");
        public string EnterVerificationCode => Get("Verification code");
        public string ErrorOccurred => Get("An error occurred");
        /// <summary>
        /// The plural is written inline as "(s)", with no singular or plural choice.
        /// </summary>
        public string Errors => Get("{0} error(s)");
        public string ErrorsHint => Get("Tap an error to go to the question.");
        public string ExitWithoutSaving => Get("Exit without saving");
        public string FailedToLoadColumn => Get("Failed to load column {0} of list {1}.");
        public string FileCouldNotBeRetrieved => Get("The file could not be retrieved.");
        public string FileNotDownloaded => Get("The file has not been downloaded yet. Please try again shortly.");
        public string Files => Get("Files");
        public string FilesRemaining => Get("remaining");
        public string FilesToDownload => Get("{0} of {1} files to download");
        public string Filter => Get("Filter");
        public string FilterAdd => Get("Add filter");
        public string FilterApply => Get("Apply");
        public string FilterClear => Get("Clear filters");
        public string FindAddress => Get("Find address");
        public string FindAddressCoords => Get("Finding the address location...");
        public string FindAddressCoordsFail => Get("The location of the address could not be found.");
        public string FindAddressFail => Get("No address could be found for this location.");
        public string FindingAddress => Get("Finding address...");
        public string FindingRoute => Get("Finding route...");
        public string FirstName => Get("First name");
        public string FirstTimeSetup => Get("Setting up for the first time. This may take a few minutes...");
        public string ForgotPassword => Get("Forgot password?");
        public string FormEntryNoLongerAvailable => Get("This form entry is no longer available.");
        public string FormEntryNotComplete => Get("This form entry is not complete.");
        public string FormEntryPrintingCanceled => Get("Printing cancelled.");
        public string FormEntryPrintingError => Get("Printing failed");
        public string FormEntryPrintingSuccess => Get("Sent to the printer.");
        public string FormulaError => Get("The formula could not be evaluated.");
        public string GPS => Get("GPS");
        /// <summary>
        /// The three GPSDisplay variants take three, four and five placeholders. Each translation
        /// must match its own variant's count.
        /// </summary>
        public string GPSDisplay => Get("Latitude: {0}\nLongitude: {1}\nAccuracy: {2}");
        public string GPSDisplay1 => Get("Latitude: {0}\nLongitude: {1}\nAltitude: {2}\nAccuracy: {3}");
        public string GPSDisplay2 => Get("Latitude: {0}\nLongitude: {1}\nAltitude: {2}\nAccuracy: {3}\nHeading: {4}");
        public string GPSError => Get("Location error");
        public string GPSSearching => Get("Searching for GPS signal...");
        public string GalleryImagesLeft => Get("You can add {0} more image(s).");
        public string GalleryMaxImages => Get("You can choose up to {0} images at a time.");
        public string GeoJSONErrorMessage => Get("The map data could not be read: {0}");
        public string GetGPSLocation => Get("Get GPS location");
        public string GetMapLocation => Get("Get map location");
        public string History => Get("History");
        public string HistoryViewEndForm => Get("End of history entry.");
        public string ImproveBgUploading => Get("Improve background uploading");
        public string IncompleteRequiredActivity => Get("Please complete all required activities first.");
        public string IntegerHint => Get("Enter a whole number");
        public string IntlPhoneHint => Get("+44 20 7946 0000");
        /// <summary>
        /// Placeholders appear in the order {2}, {0}, {1}. A translation can reorder them freely,
        /// because the argument positions stay fixed.
        /// </summary>
        public string InvalidTimeForInterval => Get("{2}: {0} is not a valid time. The minutes must be a multiple of {1}.");
        public string InvalidVerificationCode => Get("The verification code is not valid.");
        public string IsRequiredFormat => Get("{0} is required.");
        public string Language => Get("Language");
        public string LastName => Get("Last name");
        public string LastSyncedAt => Get("Last synced: {0}");
        public string LeftRight => Get("Swipe left or right to move between pages.");
        public string ListOfEmailsHint => Get("name@example.com, other@example.com");
        public string Loading => Get("Loading...");
        public string LoadingPercentage => Get("Loading {0}%");
        public string LocalPhoneHint => Get("Phone number");
        public string LocationCouldNotBeFound => Get("Your location could not be found.");
        public string LogOut => Get("Log out");
        public string LogOutRequiredMessage => Get("Your password has changed. Please sign in again.");
        public string LoginFailed => Get("Sign in failed.");
        public string LoginId => Get("Login ID");
        public string Map => Get("Map");
        public string MapLocation => Get("Map location");
        public string MapLocations => Get("Map locations");
        public string MapPointHint => Get("Tap on the map to set the location.");
        public string MaximumFileSize => Get("The file is too large. The maximum size is {0} MB.");
        public string MediaFilesExcluded => Get("{0} file(s) were not added because they are not supported.");
        public string MissingDataMessage => Get("Some data this screen needs has not downloaded yet. Please try again shortly.");
        public string MissingDataSourceMessage => Get("A list this screen needs has not downloaded yet. Please try again shortly.");
        public string MissingOrInvalidPhoneNumber => Get("The phone number is missing or not valid.");
        public string MoreMatches => Get("Showing the first {0} matches. Type more to narrow the search.");
        public string MultipleAuthMethods => Get("Choose how you want to sign in.");
        public string NFCError => Get("NFC is not available or is turned off.");
        public string NFCTimeout => Get("No tag was found within {0} seconds.");
        public string NFCWriteSuccess => Get("The tag was written.");
        public string Navigate => Get("Navigate");
        public string New => Get("New");
        public string Next => Get("Next");
        public string NextDue => Get("Next due {0}");
        public string No => Get("No");
        public string NoFormsSaved => Get("No forms saved");
        public string NoResults => Get("No results");
        public string NotAvailable => Get("Not available");
        public string NotesAndComments => Get("Notes and comments");
        public string NotesHint => Get("Add notes");
        public string OcrTextPlaceholder => Get("The recognised text appears here");
        public string Offline => Get("Offline");
        public string Ok => Get("OK");
        public string Open => Get("Open");
        public string OpenOrDelete => Get("Open or delete?");
        public string Options => Get("Options");
        public string OrContinueWith => Get("or continue with");
        public string OsVersionTooLow => Get("This version of the operating system is no longer supported. {0}");
        public string Other => Get("Other");
        public string Overdue => Get("Overdue");
        public string Overdues => Get("{0} overdue");
        public string OverlayNotSupported => Get("Image overlays are not supported on this device.");
        public string Password => Get("Password");
        public string PasswordCharacterRepeat => Get("The password repeats the same character too many times.");
        public string PasswordMaxLength => Get("The password must be no longer than {0} characters.");
        public string PasswordMinLength => Get("The password must be at least {0} characters long.");
        public string PasswordPolicy => Get("Password policy");
        public string PasswordPolicyBasicDesc => Get("Your organisation uses a basic password policy.");
        public string PasswordPolicyBasicRequirements => Get("The password must be {0} to {1} characters long.");
        public string PasswordPolicyNIST_SP_800_63Desc => Get("Your organisation follows the NIST SP 800-63 password guidelines.");
        /// <summary>
        /// Two placeholders, a minimum and a maximum length, as in the other policy requirement
        /// texts.
        /// </summary>
        public string PasswordPolicyNIST_SP_800_63Requirements => Get("The password must be {0} to {1} characters long, must not be a commonly used password and must not repeat one character many times.");
        public string PasswordPolicyOWASP_2017Desc => Get("Your organisation follows the OWASP 2017 password guidelines.");
        public string PasswordPolicyOWASP_2017Requirements => Get("The password must be {0} to {1} characters long and contain at least three of: an upper case letter, a lower case letter, a digit and a symbol, with no character repeated more than twice in a row.");
        public string PasswordPolicyRequirement => Get("The password does not meet the password policy.");
        public string PasswordRequired => Get("A password is required.");
        public string PasswordReuse => Get("This password has been used before. Please choose a new one.");
        public string PasswordTooCommon => Get("This password is too common. Please choose another one.");
        public string PasswordsMustMatch => Get("The passwords must match.");
        /// <summary>
        /// The "0" custom format rounds to a whole number, so 12.6 gives "Perform within 13 ft".
        /// The metric text below does the same in metres.
        /// </summary>
        public string PerformWithinImperial => Get("Perform within {0:0} ft");
        public string PerformWithinMetric => Get("Perform within {0:0} m");
        public string PickAColor => Get("Pick a colour");
        public string Play => Get("Play");
        public string PlayAudio => Get("Play audio");
        public string PlayVideo => Get("Play video");
        public string PleaseNote => Get("Please note");
        public string PleaseSelectDestination => Get("Please select a destination.");
        public string PleaseWait => Get("Please wait...");
        public string ProcessingImage => Get("Processing image...");
        public string Quit => Get("Quit {0}?");
        public string Read => Get("Read");
        public string ReadTag => Get("Read tag");
        public string ReassignFail => Get("The task could not be reassigned.");
        public string ReassignGroupEmptyFail => Get("There is no one else to reassign this task to.");
        public string ReassignSuccess => Get("Task reassigned.");
        public string ReassignTask => Get("Reassign task");
        public string ReassignTo => Get("Reassign to");
        public string ReceivingData => Get("Receiving data...");
        public string RecordingName => Get("Recording name");
        public string RecoveryFail => Get("The password reset could not be requested.");
        public string RecoveryMessage => Get("Enter your email address to receive password reset instructions.");
        public string RecoverySuccess => Get("Password reset instructions have been sent.");
        public string RegisterFor2FA => Get("Your account requires two-factor authentication. Please register an authenticator app.");
        public string Reject => Get("Reject");
        public string RejectReasonFirst => Get("Please enter a reason for rejecting the task.");
        public string RejectReasonHint => Get("Reason for rejecting");
        public string RememberAnswers => Get("Remember answers");
        public string RepeatLimitHit => Get("No more entries can be added.");
        public string RepeatMinReq => Get("{0} needs at least {1} entries.");
        public string Replace => Get("Replace");
        public string ReplaceBarcode => Get("Replace barcode");
        public string RequiredMediaFile => Get("A file this form needs is still downloading. Please try again shortly.");
        public string Reset => Get("Reset");
        public string RestMaxLengthError => Get("The response for {0} is longer than the maximum of {1} characters.");
        public string Retake => Get("Retake");
        public string Route => Get("Route");
        public string SSOLoginFailed => Get("Single sign-on failed.");
        public string Save => Get("Save");
        public string SaveAndExit => Get("Save and exit");
        public string SaveChanges => Get("Save changes");
        public string SaveChangesAndPrint => Get("Save changes and print");
        public string SaveError => Get("The form could not be saved.");
        public string Saved => Get("Saved");
        public string SavedChangePassword => Get("Your password has been changed.");
        public string SavedForms => Get("Saved forms");
        public string Saving => Get("Saving...");
        public string Scale => Get("Scale");
        public string Scan => Get("Scan");
        public string ScanBarcode => Get("Scan barcode");
        public string ScreenCouldNotBeFound => Get("The screen could not be found.");
        public string ScreenIsEmpty => Get("{0} has no items.");
        public string ScreenNotAvailable => Get("This screen is not available.");
        public string Search => Get("Search");
        public string Searching => Get("Searching...");
        public string SeeDemo => Get("See a demo");
        public string SelectDestination => Get("Select destination");
        public string SelectStatus => Get("Select status");
        public string Send => Get("Send");
        public string Settings => Get("Settings");
        public string ShowScrollbars => Get("Show scroll bars");
        public string SignIn => Get("Sign in");
        public string SigningIn => Get("Signing in...");
        public string StartBy => Get("Start by {0}");
        public string Started => Get("Started");
        public string StartedAt => Get("Started at");
        public string Stretch => Get("Stretch");
        public string SyncNoPending => Get("Nothing waiting to upload.");
        /// <summary>
        /// The "[singular|plural]" parts are returned as plain text. Get does no plural handling,
        /// so any choice between them happens wherever the text is used.
        /// </summary>
        public string SyncPending => Get("{0} [form result|form results] and {1} [file|files] waiting to upload.");
        public string SynchronisationCompleted => Get("Synchronisation completed.");
        public string SynchronisationFailed => Get("Synchronisation failed.");
        public string SynchronisationFailedNoConn => Get("Synchronisation failed: no connection.");
        public string Synchronising => Get("Synchronising...");
        public string TapOnImageHint => Get("Tap on the image to edit it.");
        public string TapOnImageHintViewOnly => Get("Tap on the image to view it.");
        public string TaskDetails => Get("Task details");
        public string TaskFileNotFound => Get("The file {0} could not be downloaded.");
        public string TaskNoLongerAvailable => Get("This task is no longer available.");
        /// <summary>
        /// A fixed count of one, kept separate from TasksOutstanding, which fills the count through
        /// {0}.
        /// </summary>
        public string TaskOutstanding => Get("1 task outstanding");
        public string TaskUpdates => Get("{0} task update(s)");
        public string Tasks => Get("Tasks");
        public string TasksNotFound => Get("No tasks found");
        public string TasksOutstanding => Get("{0} tasks outstanding");
        public string TextHint => Get("Enter text");
        public string TrialPeriodEnded => Get("Your trial period has ended.");
        public string TwoFactorAuthentication => Get("Two-factor authentication");
        public string Unclaimed => Get("Unclaimed");
        public string Unknown => Get("Unknown");
        public string UpdatingPasswordOnServer => Get("Updating password...");
        public string UpgradeUserType => Get("Your user type does not allow this screen. Please contact your administrator.");
        public string Upload => Get("Upload");
        public string UploadAndPrint => Get("Upload and print");
        public string UploadingFiles => Get("Uploading files:");
        public string UserLimitsMessage => Get("Your account has reached its user limit. Please contact your administrator.");
        public string UserListBusy => Get("Loading users...");
        public string VerificationFailed => Get("Verification failed.");
        public string Version => Get("Version");
        public string View => Get("View");
        public string ViewFile => Get("View file");
        /// <summary>
        /// A hint text like the other *Hint properties, and translatable too, although it is an
        /// address prefix.
        /// </summary>
        public string WebAddressHint => Get("https://");
        public string WebDisplayInvalidUrl => Get("The web address is not valid.");
        public string WebNavigationFailed => Get("The page could not be loaded: {0}");
        public string WelcomeChangePassword => Get("Welcome! You can change your password in Settings.");
        public string WirelessSettings => Get("Wireless settings");
        public string Write => Get("Write");
        public string WriteTag => Get("Write tag");
        public string Yes => Get("Yes");
        public string YesDeleteIt => Get("Yes, delete it");
        public string YesExit => Get("Yes, exit");
        /// <summary>
        /// Last text. New texts follow the same pattern: a property whose name becomes the
        /// translation key and whose Get argument is the English fallback.
        /// </summary>
        public string YourDetails => Get("Your details");
    }
}
