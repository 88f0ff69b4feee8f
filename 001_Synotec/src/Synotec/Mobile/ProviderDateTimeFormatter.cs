using System;
using Synotec.Common;
using Synotec.Common.Utils;

namespace Synotec.Mobile
{
	/// <summary>
	/// Short date and time text in the provider's formats, or the app's own when the provider sets
	/// none. UTC values are shown in local time.
	/// </summary>
	public class ProviderDateTimeFormatter : IDateTimeFormatter
	{
		public string ToShortDate(DateTime dateTime, bool isUtc = true)
		{
			return Format(dateTime, isUtc, AppConfig.Provider?.Config?.DateFormat, "dd-MMM-yyyy");
		}

		public string ToShortTime(DateTime dateTime, bool isUtc = true)
		{
			return Format(dateTime, isUtc, AppConfig.Provider?.Config?.TimeFormat, "HH:mm");
		}

		public string ToShortDateTime(DateTime dateTime, bool isUtc = true)
		{
			return Format(dateTime, isUtc, AppConfig.Provider?.Config?.GetDateTimeFormat(), "dd-MMM-yyyy HH:mm");
		}

		static string Format(DateTime dateTime, bool isUtc, string format, string fallback)
		{
			return (isUtc ? dateTime.ToLocalTime() : dateTime).ToString(format.HasValue() ? format : fallback);
		}
	}
}
