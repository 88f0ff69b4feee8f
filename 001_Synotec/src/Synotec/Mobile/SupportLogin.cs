/*
 * Recognises a support login string of '+'-separated fields and turns it into a SupportLogin. The
 * string holds a device id, provider id, user id, an upload mode, a URL, optional "name:value"
 * flags, an optional start screen and a numeric password. IsSupportLoginString tests a string
 * against the pattern, and FromSupportLoginString parses it. The password is returned separately
 * through an out parameter rather than stored on the object.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Synotec.Common.Utils;
using Synotec.Mobile;

namespace Synotec.Mobile
{
	/// <summary>
	/// Used to support automatically populating fields when sent in form of:
	/// DeviceId+ProviderId+UserId+UploadForReal+URL+alwaysShowNavButtons+disableFormValidation+StartScreen+Password
	/// </summary>
	public class SupportLogin {
		public int ProviderId { get; private set; }
		public int UserId { get; private set; }
		public Guid DeviceId { get; private set; }
		public bool UploadFormForReal { get; private set; }
		public string Url { get; private set; }
		public bool AlwaysShowFormNavButtons { get; private set; }
		public bool DisableFormValidation { get; private set; }
		public Guid StartScreen { get; private set; }

		static readonly string _supportLoginPattern = "(?<DeviceId>(?:[a-zA-Z0-9]+-[a-zA-Z0-9-]+))\\+(?<ProviderId>\\d+)\\+(?<UserId>\\d+)\\+(?<UploadForReal>[a-zA-Z]+)\\+(?<URL>[^+]+)\\+?(?<AlwaysShowFormNavButtons>[a-zA-Z]+:[a-zA-Z]+)?\\+?(?<DisableFormValidation>[a-zA-Z]+:[a-zA-Z]+)?\\+?(?<StartScreen>(?:[a-zA-Z]+:[a-zA-Z0-9]+-[a-zA-Z0-9-]+))?\\+?(?<Password>\\d*)";
		static readonly Regex _supportLoginRegex = new Regex(_supportLoginPattern,
			RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

		private SupportLogin()
		{
		}

        public static bool IsSupportLoginString(string input)
        {
	        // The regex is not anchored, so a match anywhere inside the input is enough. Null and
	        // empty inputs are rejected before matching.
	        return input.HasValue() && _supportLoginRegex.IsMatch(input);
        }

		public static SupportLogin FromSupportLoginString(string input, out string password)
		{
			password = null;
			var m = _supportLoginRegex.Match(input);
			if (!m.Success)
				return null;

			// When the match fails, password stays null and the method returns null.
			password = m.Groups["Password"]?.Value;

			var providerId = m.Groups["ProviderId"]?.Value.ToIntOrNull();
			var userId = m.Groups["UserId"]?.Value.ToIntOrNull();
			var deviceId = m.Groups["DeviceId"]?.Value.ToGuidOrNull();
			var url = m.Groups["URL"]?.Value;
			// Any UploadForReal word other than "upload" leaves the flag false. For the flag
			// groups, a value such as "nav:true" counts as true because only the presence of
			// "true" is checked.
			var uploadFormForReal = m.Groups["UploadForReal"]?.Value?.FastEqualsIgnoreCase("upload", true);
			var alwaysShowFormNavButtons = m.Groups["AlwaysShowFormNavButtons"]?.Value?.ContainsIgnoreCase("true");
			var disableFormValidation = m.Groups["DisableFormValidation"]?.Value?.ContainsIgnoreCase("true");
			// An unmatched StartScreen group yields an empty string, which splits into one
			// element, so the start screen falls back to Guid.Empty. A GUID that does not parse
			// also gives Guid.Empty.
			var ssArray = m.Groups["StartScreen"]?.Value.Split(':');
			var startScreen = ssArray.Length == 2 ? ssArray[1].ToGuidOrNull() ?? Guid.Empty : Guid.Empty;

			// Returns null when an id fails to parse, for example a provider id too large for an
			// int.
			if (new object[] { providerId, userId, deviceId, password }.Any(v => v == null))
				return null;

			return new SupportLogin {
				ProviderId = providerId.Value,
				UserId = userId.Value,
				DeviceId = deviceId.Value,
				Url = url,
				UploadFormForReal = uploadFormForReal ?? false,
				AlwaysShowFormNavButtons = alwaysShowFormNavButtons ?? false,
				DisableFormValidation = disableFormValidation ?? false,
				StartScreen = startScreen,
			};
		}
    }
}
