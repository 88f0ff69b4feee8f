/*
 * Keeps one locally stored user account in a LiteDB collection and ties it to the app-wide
 * AppConfig.Crypto helper. Sensitive values are kept twice: an encrypted *Secure (or FileKey)
 * field that is persisted, and a BsonIgnore plain field that TryDecrypt fills or that Initialise,
 * SetPnsId, SetUserExternalId and ApplyNewPassword set beside its encrypted twin. Several lists
 * are stored as JSV strings and parsed lazily, and their caches are cleared whenever the string is
 * replaced. Login finds candidates through GetUsersInOrderOfLastSync, which installs
 * AppConfig.Crypto when a record decrypts. Server data arrives through FromLoginTx and FromUserTx,
 * and Upsert writes the record back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Utils;
using Synotec.Mobile.Workers;
using LiteDB;
using ServiceStack;
using ServiceStack.Text;
using System.Linq.Expressions;

namespace Synotec.Mobile.Models
{
	public class AppUser : ModelBase
	{
		[BsonId]
		public int Id { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string EmailAddress { get; set; }
		public string LoginId { get; set; }
		public bool NeedToCompleteLogin { get; set; }

		/// <summary>
		/// Raw JSV text persisted for Config; assigning it drops the parsed cache so the next
		/// Config read parses the new text.
		/// </summary>
		string _configJsv;
		public string ConfigJsv
		{
			get { return _configJsv;  }
			set
			{
				_configJsv = value;
				_config = null;
			}
		}
		AppUserConfig _config;

		[BsonIgnore]
		public AppUserConfig Config
		{
			get
			{
				// Parsed once and cached until ConfigJsv is reassigned; a null ConfigJsv is parsed
				// as an empty string.
				if (_config == null)
				{
					_config = (_configJsv ?? string.Empty).FromJsv<AppUserConfig>();
				}
				return _config;
			}
		}

		public DateTime CreationDate { get; set; }

		/// <summary>
		/// Holds the device Guid encrypted with AppConfig.Crypto; TryDecrypt parses it back with
		/// Guid.Parse, so it must decrypt to a Guid string or the whole decrypt fails.
		/// </summary>
		public string DeviceIdSecure { get; set; }
		public string PnsIdSecure { get; set; }
		/// <summary>
		/// Encrypted form of the random number made in Initialise; TryDecrypt puts the decrypted
		/// text in FileKeyPlain.
		/// </summary>
		public string FileKey { get; set; }

		public string UserExternalIdSecure { get; set; }
		
		public int FontSizePref { get; set; }
		public Guid StartScreenKey { get; set; }
		public DateTime LastContentCheck{ get; set; }
		public DateTime LastTaskCheck  { get; set; }
		public DateTime LastNoticeCheck{ get; set; }
		public List<PushMessageDto> NoticeLog { get; set; }

		public DateTime LastPasswordChange { get; set; }
		
		/// <summary>
		/// Backing value for the preference. Both accessors also check the provider's
		/// DisableRememberAnswers, so a stored true reads as false while the provider disables it,
		/// and any set made while disabled stores false.
		/// </summary>
		private bool _rememberAnswers { get; set; }
		public bool RememberAnswers
		{
			get => _rememberAnswers &&                      // If user preference is set
				   !(AppConfig.Provider?.Config?.DisableRememberAnswers ?? false); // provider admin must not have disabled it

			set => _rememberAnswers = value &&              // If user preference is set
									  !(AppConfig.Provider?.Config?.DisableRememberAnswers ?? false); // provider admin must not have disabled it
		}

		public bool CloseOnExit { get; set; }

		public bool RequiresWebLogin { get; set; }

		public int LogLevel { get; set; }

		public string LastDumpRequest { get; set; }
		
		public List<string> CompletedFileRequests { get; set; }

		/// <summary>
		/// Assigning new text clears the MetaData cache, which FromLoginTx and FromUserTx rely on
		/// when they copy server text in.
		/// </summary>
		string _metaDataJsv;
		public string MetaDataJsv
		{
			get => _metaDataJsv;
			set
			{
				_metaDataJsv = value;
				_metaData = null;
			}
		}

		/// <summary>
		/// Assigning new text clears the UserGroups cache so the next read parses it again.
		/// </summary>
		string _userGroupsJsv;
		public string UserGroupsJsv
		{
			get => _userGroupsJsv;
			set
			{
				_userGroupsJsv = value;
				_userGroups = null;
			}
		}
		public bool IsDemoUser { get; set; }
		public bool IsSupportLogin { get; set; }

		public string ScreenIdsJsv { get; set; }
		public string DocIdsJsv { get; set; }

		public LoginAuthMethod AuthMethod { get; set; }
		public OidcConfig OidcConfig { get; set; }
		public string LogOutUrl { get; set; }

		public int ProviderId { get; set; }
		public string ProviderName { get; set; }
		
		// Transient, not persisted
		[BsonIgnore]
		public string Password { get; set; }

		[BsonIgnore]
		public string ConfirmPassword { get; set; }

		[BsonIgnore]
		public string FileKeyPlain { get; set; }

		/// <summary>
		/// Set by Initialise or TryDecrypt; ApplyNewPassword re-encrypts its string form into
		/// DeviceIdSecure.
		/// </summary>
		[BsonIgnore]
		public Guid DeviceIdPlain { get; set; }

		[BsonIgnore]
		public string PnsIdPlain { get; set; }

		[BsonIgnore]
		public string UserExternalIdPlain { get; set; }

		[BsonIgnore]
		public DateTime LastPnsCheck { get; set; }

		[BsonIgnore]
		public List<KeyValue> MetaData 
		{ 
			get
			{
				// Parsed once and cached; missing text is treated as an empty list "[]".
				if (_metaData == null)
				{
					_metaData = (MetaDataJsv??"[]").FromJsv<List<KeyValue>>();
				} 

				return _metaData;
			}
		}
		List<KeyValue> _metaData;

		[BsonIgnore]
		public List<KeyValue> UserGroups
		{
			get
			{
				if (_userGroups == null)
				{
					_userGroups = (UserGroupsJsv ?? "[]").FromJsv<List<KeyValue>>();
				}

				return _userGroups;
			}
		}
		
		List<KeyValue> _userGroups;

		[BsonIgnore]
		public List<Guid> ScreenIds
		{
			get
			{
				if (_screenIds == null)
				{
					_screenIds = (ScreenIdsJsv ?? "[]").FromJsv<List<Guid>>();
				}
				return _screenIds;
			}
			set
			{
				// A null value is stored as an empty list. The cache is cleared, so the next get
				// parses a new list instead of returning the assigned instance; edits made to a
				// list returned by get are not written back unless it is assigned again.
				ScreenIdsJsv = (value ?? new List<Guid>()).ToJsv();
				_screenIds = null;
			}
		}
		List<Guid> _screenIds;

		[BsonIgnore]
		public List<Guid> DocIds
		{
			get
			{
				if (_docIds == null)
				{
					_docIds = (DocIdsJsv ?? "[]").FromJsv<List<Guid>>();
				}
				return _docIds;
			}
			set
			{
				// Same rule as ScreenIds: a null value becomes an empty list, and only assignment
				// updates DocIdsJsv.
				DocIdsJsv = (value ?? new List<Guid>()).ToJsv();
				_docIds = null;
			}
		}
		List<Guid> _docIds;
		
		public string UserIdSecure { get; set; }

		// Preferences
		public bool? ShowScrollbars { get; set; }
		public bool BasicCamera { get; set; }

		public string SubjectIdentifierClaim { get; set; }

		#region Validation

		/// <summary>
		/// Clears Messages first, so errors from any earlier validation are discarded; the result
		/// is IsValid after the check.
		/// </summary>
		public bool ValidateLoginId()
		{
			Messages.Clear();

			if (string.IsNullOrEmpty(LoginId))
			{
				Messages.Add(new ValidationMessage("LoginId", string.Format(AppStrings.Current.IsRequiredFormat, AppStrings.Current.LoginId)));
				// Return here to not stack validation errors
				return IsValid;
			}

			return IsValid;
		}

		/// <summary>
		/// Passing false keeps existing messages, which lets ValidateAll gather errors from several
		/// checks.
		/// </summary>
		public bool ValidatePassword(bool clearMessages=true)
		{
			if (clearMessages)
			{
				Messages.Clear();
			}

			if (string.IsNullOrEmpty(Password))
			{
				Messages.Add(new ValidationMessage("Password", string.Format(AppStrings.Current.IsRequiredFormat, AppStrings.Current.Password)));
				// Return here to not stack validation errors
				return IsValid;
			}

			return IsValid;
		}

		/// <summary>
		/// Example: LoginId "a", Password "x", ConfirmPassword empty gives two messages,
		/// ConfirmPassword required and passwords must match, because "" differs from "x".
		/// </summary>
		public bool ValidateAll()
		{
			Messages.Clear();

			ValidateLoginId();
			ValidatePassword(false);

			if (string.IsNullOrEmpty(ConfirmPassword))
			{
				Messages.Add(new ValidationMessage("ConfirmPassword", string.Format(AppStrings.Current.IsRequiredFormat, AppStrings.Current.ConfirmationPassword)));
			}

			if (ConfirmPassword != Password)
			{
				Messages.Add(new ValidationMessage("Password", AppStrings.Current.PasswordsMustMatch));
			}

			return IsValid;
		}

		#endregion

		/// <summary>
		/// Removes this record from the Users database, then drops the App database, which holds
		/// the transfers.
		/// </summary>
		public void Delete()
		{
			DbHelper.Users.Execute(conn => conn.Delete(this));
			DbHelper.App.Drop(); // Delete to avoid multiple users having tranfers referencing the same userid
		}

		/// <summary>
		/// Order matters: the provider public key is decrypted with the old AppConfig.Crypto before
		/// it is replaced. Every plain field must already hold its decrypted value, because each
		/// encrypted twin is rebuilt from it. The user record itself is not saved here.
		/// </summary>
		public void ApplyNewPassword(string newPassword)
		{
			// Save the public key first since we are about to murder the crypto
			var publicKey = AppConfig.Provider != null
				? AppConfig.Provider.DecryptPublicKey()
				: null;

			AppConfig.Crypto = new CryptoHelper(newPassword);

			FileKey = AppConfig.Crypto.EncryptString(FileKeyPlain);
			DeviceIdSecure = AppConfig.Crypto.EncryptString(DeviceIdPlain.ToString());
			PnsIdSecure = AppConfig.Crypto.EncryptString(PnsIdPlain);
			
			if (!string.IsNullOrEmpty(UserExternalIdPlain))
			{
				UserExternalIdSecure = AppConfig.Crypto.EncryptString(UserExternalIdPlain);
			}

			// The key is re-encrypted only when a provider exists and held a key, and Update
			// persists the provider.
			if (!string.IsNullOrEmpty(publicKey))
			{
				AppConfig.Provider.PublicKey = AppConfig.Crypto.EncryptString(publicKey);
				AppConfig.Provider.Update();
			}

			if (AppConfig.Provider?.Config.SaveUser ?? false) // If set on previous version of provider, update password
			{
				AppConfig.DeviceInfo.SavedPassword = newPassword;
			}
		}

		/// <summary>
		/// Needs AppConfig.Crypto to be set because the new id is encrypted at once; the record is
		/// not saved here.
		/// </summary>
		public void SetPnsId(string registrationId)
		{
			PnsIdPlain = registrationId;
			PnsIdSecure = AppConfig.Crypto.EncryptString(PnsIdPlain);
		}

		public void SetUserExternalId(string externalId)
		{
			UserExternalIdPlain = externalId;
			UserExternalIdSecure = AppConfig.Crypto.EncryptString(UserExternalIdPlain);
		}

		/// <summary>
		/// Loads every stored user, filters by login and provider, and sorts the result newest
		/// LastTaskCheck first. With a password, only users whose fields decrypt with it are
		/// returned, and the helper that worked becomes AppConfig.Crypto.
		/// </summary>
		public static List<AppUser> GetUsersInOrderOfLastSync(string loginId = null, string password = null, int providerId=0)
		{
			var users = DbHelper.Users.Execute(conn => conn.Collection<AppUser>().FindAll());

			if (users == null)
			{
				return null;
			}

			// loginId matches either LoginId or EmailAddress, ignoring case.
			if (loginId.HasValue())
			{
				users = users.Where(u =>
							u.LoginId.FastEqualsIgnoreCase(loginId) ||
							u.EmailAddress.FastEqualsIgnoreCase(loginId));
			}

			if (providerId != 0)
			{
				users = users.Where(u => u.ProviderId == providerId);
			}
				
			// Without a password, the matches are returned without any decrypt attempt.
			if (!password.HasValue())
			{
				return users.OrderByDescending(u => u.LastTaskCheck).ToList();
			}

			// If password is provided, validate
			var crypto = new CryptoHelper(password);
			var list = new List<AppUser>();

			// Each user that decrypts is kept, and its Password and ConfirmPassword are cleared.
			// The first success installs the helper as AppConfig.Crypto, and later successes
			// assign the same object again.
			foreach (var user in users)
			{
				if (user.TryDecrypt(crypto))
				{
					AppConfig.Crypto = crypto;
					user.Password = null;
					user.ConfirmPassword = null;
					list.Add(user);
				}
			}
				
			return list.OrderByDescending(u => u.LastTaskCheck).ToList();
		}

		[BsonIgnore]
		public bool RequiresMigrationSync { get; set; }

		/// <summary>
		/// Moves an older record onto its server user id: decrypts UserIdSecure into Id, rewrites
		/// transfer and stat file paths from the old user folder to the new one, moves the folder,
		/// and swaps the database record. Any failure is logged and swallowed.
		/// </summary>
		public void TryMigrate()
		{
			try
			{
				// Older records with only an email get it copied into LoginId and saved straight
				// away, before any crypto check.
				if (LoginId.IsNullOrEmpty() && EmailAddress.HasValue())
				{
					LoginId = EmailAddress;
					Upsert();
				}

				if( AppConfig.Crypto == null )
				{
					return;
				}

				// Only records still holding UserIdSecure migrate; clearing it makes later calls
				// stop here.
				if (!UserIdSecure.HasValue())
				{
					return;
				}

				var oldId = Id;
				Id = int.Parse(AppConfig.Crypto.DecryptString(UserIdSecure));
				UserIdSecure = null;

				// Example: old Id 7 and decrypted id 1234 move AppRoot/7 to AppRoot/1234, and each
				// stored path has the first prefix replaced by the second.
				var oldUserPath = Path.Combine(AppConfig.FileSystem.AppRoot, oldId.ToString());
				var newUserPath = Path.Combine(AppConfig.FileSystem.AppRoot, Id.ToString());

				// The transfer and stat rewrites each log and continue on failure, so the folder
				// move and the record swap still run.
				try
				{
					DbHelper.App.Execute(conn =>
					{
						var transfers = conn.Collection<Transfer>().FindAll().ToList();
						foreach (var transfer in transfers.Where(t => t.FilePath.HasValue()))
						{
							transfer.FilePath = transfer.FilePath.Replace(oldUserPath, newUserPath);
							conn.Update(transfer);
						}
					});
				}
				catch(Exception ex)
				{
					AppConfig.Logger.Error("AppUser.TryMigrate.MigrateTranferPaths", ex, null, true);
				}

				try
				{
					// A null directory listing counts as empty; only .stat files are rewritten, in
					// name order.
					var stats = (AppConfig.FileSystem.DirectoryList(FileDownloader.DownloadDir, false) ?? new string[0])
						.Where(f=>f.EndsWith(".stat"))
						.OrderBy(f=>f);

					foreach (var stat in stats)
					{
						var fileStat = FileStat.Get(Path.GetFileName(stat), AppConfig.FileSystem);

						fileStat.DestinationPath = fileStat.DestinationPath.Replace(oldUserPath, newUserPath);
						fileStat.WriteToDisk();
					}
				}
				catch(Exception ex)
				{
					AppConfig.Logger.Error("AppUser.TryMigrate.MigrateAllStatFiles", ex, null, true);
				}

				AppConfig.FileSystem.DirectoryMove(oldUserPath, newUserPath);

				// Id is the BsonId, so the new id needs an insert and a delete of the old record
				// instead of an update; neither happens if the old record is not found.
				DbHelper.Users.Execute(conn =>
				{
					var oldUser = conn.Collection<AppUser>().FindOne(u => u.Id == oldId);
					
					// This should always delete the old user, but being defensive
					if (oldUser != null)
					{
						conn.Insert(this);
						conn.Delete(oldUser);
					}
				});

				AppConfig.FileSystem.SetUserRoot(Id);

				// Sets the flag on AppConfig.User, the current user, not on this instance.
				AppConfig.User.RequiresMigrationSync = true;
			}
			catch(Exception ex)
			{
				AppConfig.Logger.Error("AppUser.TryMigrate", ex, null, true);
			}
		}

		/// <summary>
		/// Returns false for a null helper or for any exception while decrypting, such as a wrong
		/// password. FileKey and DeviceIdSecure must decrypt, while the push and external ids are
		/// decrypted only when present. A failure can leave some plain fields already set.
		/// </summary>
		public bool TryDecrypt(CryptoHelper crypto)
		{
			if (crypto == null)
			{
				return false;
			}

			try
			{
				FileKeyPlain = crypto.DecryptString(FileKey);
				DeviceIdPlain = Guid.Parse(crypto.DecryptString(DeviceIdSecure));
				
				if (!string.IsNullOrEmpty(PnsIdSecure))
				{
					PnsIdPlain = crypto.DecryptString(PnsIdSecure);
				}

				if (!string.IsNullOrEmpty(UserExternalIdSecure))
				{
					UserExternalIdPlain = crypto.DecryptString(UserExternalIdSecure);
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Counts all stored users that are not demo users.
		/// </summary>
		public static int UserCount()
		{
			return DbHelper.Users.Execute(conn => conn.Collection<AppUser>().Find(u => u.IsDemoUser == false, 0, int.MaxValue).Count());
		}

		/// <summary>
		/// Copies a server login response onto this user. Email falls back to LoginId, and the JSV
		/// setters reset their caches. The external id is re-encrypted only when it changed, which
		/// needs AppConfig.Crypto. Nothing is saved here.
		/// </summary>
		public void FromLoginTx(LoginTxResponse resp)
		{
			LoginTx tx = resp.User;

			Id = tx.UserId;
			FirstName = tx.FirstName;
			LastName = tx.LastName;
			EmailAddress = tx.Email ?? tx.LoginId;
			LoginId = tx.LoginId;
			LastPasswordChange = tx.LastPasswordChange;
			MetaDataJsv = tx.MetaDataJsv;
			ConfigJsv = tx.ConfigJsv;
			IsDemoUser = tx.IsDemo;
			ProviderId = resp.Provider.Id;
			ProviderName = resp.Provider.Name;
			AuthMethod = resp.User.AuthMethod;

			if (UserExternalIdPlain != tx.UserExternalId)
			{
				SetUserExternalId(tx.UserExternalId);
			}
		}

		public void FromUserTx(UserTx tx)
		{
			FirstName = tx.FirstName;
			LastName = tx.LastName;
			EmailAddress = tx.Email ?? tx.LoginId;
			LoginId = tx.LoginId;
			MetaDataJsv = tx.MetaDataJsv;
			AuthMethod = tx.AuthMethod;
			// Example: stored time T and server time T plus two days gives 172800 seconds, which
			// is over 86400, so a logout follows. A gap of 86400 seconds or less, or an earlier
			// server time, does not count.
			var passwordChanged = (int)(tx.LastPasswordChange.ToUniversalTime() - LastPasswordChange.ToUniversalTime()).TotalSeconds > 86400;
			LastPasswordChange = tx.LastPasswordChange;

			if (UserExternalIdPlain != tx.UserExternalId)
			{
				SetUserExternalId(tx.UserExternalId);
			}

			// Need to log out if admin has changed the user password
			if (passwordChanged)
			{
				// Saved before logging out so the new LastPasswordChange persists and later
				// comparisons start from it.
				Upsert();

				AppConfig.Navigation.LogOut(AppStrings.Current.LogOutRequiredMessage, true);
				return;
			}
		}

		/// <summary>
		/// Sets up a new account: installs a crypto helper from the password, clears Password, and
		/// marks the login as unfinished. FileKey is a random number in [100000, int.MaxValue)
		/// encrypted in place, so FileKeyPlain is not set here. The device id comes from the
		/// support login when one is given. Nothing is saved here.
		/// </summary>
		public void Initialise(string password, SupportLogin supportLogin = null)
		{
			AppConfig.Crypto = new CryptoHelper(password);

			EmailAddress = EmailAddress ?? LoginId;
			Password = null;

			FontSizePref = AppConfig.Styles.FontSize_M;
			CreationDate = CoreTime.UtcNow;
			FileKey = RandomNumberGenerator.GetInt32(100000, int.MaxValue).ToString();

			FileKey = AppConfig.Crypto.EncryptString(FileKey);

			NeedToCompleteLogin = true;

			DeviceIdPlain = (supportLogin != null)
				? supportLogin.DeviceId
				: AppConfig.DeviceInfo.GetDeviceId();

			DeviceIdSecure = AppConfig.Crypto.EncryptString(DeviceIdPlain.ToString());
		}

		/// <summary>
		/// Updates the record when one with this Id exists and inserts it otherwise, in a single
		/// Users database call.
		/// </summary>
		public void Upsert()
		{
			DbHelper.Users.Execute(conn => 
			{
				if (conn.Collection<AppUser>().FindOne(u => u.Id == Id) != null )
				{
					conn.Update(this);
				}
				else
				{
					conn.Insert(this);
				}
			});
		}
	}
}
