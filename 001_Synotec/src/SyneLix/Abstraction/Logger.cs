/*
 * Routes unhandled exceptions from both the .NET app domain and the Android runtime to the crash
 * log, hooking both handlers as soon as a Logger is constructed.
 */
using System;
using Android.App;
using Android.Runtime;
using Synotec.Common;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;

namespace SyneLix.Abstraction
{
	public class Logger : LoggerBase
	{
		public Logger()
		{
			HookCrashLogger();
		}

		private void HookCrashLogger()
		{
			AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
				// Only Exception objects are written; any other thrown object is ignored.
				var ex = e.ExceptionObject as Exception;
				if (ex != null)
				{
					Synotec.Mobile.Utils.CrashLog.Write(ex);
				}
			};

			// For AndroidEnvironment exceptions
			AndroidEnvironment.UnhandledExceptionRaiser += (sender, e) => {
				if (e.Exception != null)
				{
					Synotec.Mobile.Utils.CrashLog.Write(e.Exception);
				}
			};
		}
	}
}
