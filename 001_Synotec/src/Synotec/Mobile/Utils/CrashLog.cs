/*
 * Keeps one crash-log text file. SetLogPath must run before Read, Clear or Write, because all
 * three use the stored path. Init optionally builds a header naming the app version, provider and
 * last user. Write prepends that header and the current navigation context to the exception text,
 * then replaces the file's contents.
 */
using System;
using System.IO;
using Synotec.Mobile.Models;
using ServiceStack;

namespace Synotec.Mobile.Utils
{
	public static class CrashLog
	{
		private static string _crashLogPath;
		/// <summary>
		/// This is the header used if Write runs before Init.
		/// </summary>
		private static string _lastUserPrefix = "{APPRAZR} \n ";

		public static void SetLogPath(string logToDir)
		{
			_crashLogPath = string.Format("{0}/CrashLog.txt", logToDir);
		}

		public static void Init(AppUser lastUser, Provider provider)
		{
			_lastUserPrefix = string.Empty;
			if (lastUser != null)
			{
				_lastUserPrefix = "|" + lastUser.DeviceIdPlain + "|" + lastUser.Id + "|" + lastUser.LastName + "," + lastUser.FirstName;
			}
			if (provider != null)
			{
				_lastUserPrefix = "|" + provider.Id + _lastUserPrefix;
			}
			// Example: provider 7 and a user with device "D", id 3 and name Last, First give
			// "{APPRAZR|<version>||7|D|3|Last,First} \n ". The doubled pipe appears because the
			// inner part already starts with "|".
			_lastUserPrefix = "{APPRAZR|" + AppConfig.AppVersion + "|" + _lastUserPrefix + "} \n ";
		}

		public static string Read()
		{
			if (!File.Exists(_crashLogPath))
				return null;
			return File.ReadAllText(_crashLogPath);
		}

		public static void Clear()
		{
			if (File.Exists(_crashLogPath))
				File.Delete(_crashLogPath);
		}

		public static void Write(Exception exc)
		{
			// A null exception still produces a log entry, using a placeholder exception.
			if (exc == null)
				exc = new Exception("Unknown");
			var exText = string.Format("{0}: {1}\n{2}", exc.GetType().Name, exc.Message, exc.StackTrace);

			// Failures while gathering inner-exception or navigation details are swallowed, so the
			// main exception is still written. The presenter line is prepended last, so it ends up
			// above the view line.
			try
			{
				if (exc.InnerException != null)
				{
					exText += "\n   Inner Ex " + string.Format("{0}: {1}\n   {2}", exc.InnerException.GetType().Name, exc.InnerException.Message, exc.InnerException.StackTrace);
				}
				if (AppConfig.Navigation != null)
				{
					if (AppConfig.Navigation.CurrentView != null)
					{
						exText = "CurrentView: " + AppConfig.Navigation.CurrentView?.ToString() + "\n" + exText;
					}
					if (AppConfig.Navigation.CurrentPresenter != null)
					{
						exText = "CurrentPR: " + AppConfig.Navigation.CurrentPresenter?.ToString() + "\n" + exText;
					}
				}
			}
			catch { }

			exText = (_lastUserPrefix) + exText;
			// WriteAllText replaces the file, so only the most recent crash is kept.
			File.WriteAllText(_crashLogPath, exText);
		}
	}
}
