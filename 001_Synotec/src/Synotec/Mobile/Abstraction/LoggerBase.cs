/*
 * Writes debug and error logs through DeviceEvent, gated by the user's LogLevel. Every Error
 * overload funnels into the location-and-exception overload, which splits AggregateException into
 * its inner exceptions and drops errors below level 1 unless forced. GetLogMessage builds the text
 * from the exception type, location, message, any loader exceptions, Data entries and stack trace,
 * then appends inner exceptions recursively.
 */
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Synotec.Mobile.Abstraction
{
    public abstract class LoggerBase
    {
        /// <summary>
        /// CallerMemberName fills location with the caller's name. With no user, the lifted
        /// comparison is false, so nothing is written.
        /// </summary>
        public virtual void Debug(string message, [CallerMemberName] string location = "")
        {
            // Log level is user setting
            if (AppConfig.User?.LogLevel > 1)
                DeviceEvent.DebugLog($"{location}: {message}");
        }

        public virtual void Error(string message, AppUser userOverride = null, bool alwaysUploadError = false, [CallerMemberName] string location = "")
        {
            // The wrapping Exception was never thrown, so its StackTrace is null.
            Error(location, new Exception(message), userOverride, alwaysUploadError);
        }

        public virtual void Error(Exception e, AppUser userOverride = null, bool alwaysUploadError = false, [CallerMemberName] string location = "")
        {
            Error(location, e, userOverride, alwaysUploadError);
        }

        public virtual void Error(string errorLocation, Exception e, AppUser userOverride = null, bool alwaysUploadError = false)
        {
            if (e == null) return;

            // Unwind aggregate exceptions
            if (e is AggregateException ae)
            {
                // Each inner exception is logged on its own with the same location and flags.
                // Nested aggregates unwind recursively, and the aggregate itself is never logged.
                foreach (var ex in ae.InnerExceptions)
                    this.Error(errorLocation, ex, userOverride, alwaysUploadError);
                return;
            }

            var user = userOverride ?? AppConfig.User;

            // Log level is user setting (if no user warn is lowest level)
            var logLevel = user?.LogLevel ?? 0;
            // With no user and no override, the level is 0 and the error is dropped. For example,
            // LogLevel 1 logs errors but not Debug messages.
            if (!alwaysUploadError && logLevel < 1) return;

            var msg = this.GetLogMessage(errorLocation, e);
            DeviceEvent.ErrorLog(msg, user);
        }

        public string GetLogMessage(object errorLocation, Exception e, bool isInner = false)
        {
            var msg = $"{(isInner ? "InnerException " : string.Empty)}{e.GetType()} at ";

            if (errorLocation is string errLoc)
                msg += errLoc;
            else
                msg += errorLocation.GetType().Name;

            msg += ": " + e.Message + "\n";

            // See if it's a loader exception
            var rtle = e as System.Reflection.ReflectionTypeLoadException ?? e.InnerException as System.Reflection.ReflectionTypeLoadException;
            // Matches a ReflectionTypeLoadException either as e itself or one level down, and
            // lists each loader exception indented on its own line.
            if (rtle != null)
            {
                var loaderExceptions = rtle.LoaderExceptions;
                var msgLoader = "ReflectionTypeLoadException.LoaderExceptions: \n";
                foreach (var ex in loaderExceptions)
                {
                    msgLoader += "  " + ex.ToLogString() + "\n";
                }
                msg += msgLoader;
            }

            // Document the column, if the error location is a PresenterBase
            var context = errorLocation as IErrorContext ?? AppConfig.Navigation.CurrentPresenter as IErrorContext;
            // Takes the context from the location if it is an IErrorContext, otherwise from the
            // current presenter. Inner exceptions are skipped, so context is added only to the
            // outermost exception, before its Data is written below.
            if (context != null && !isInner)
            {
                context.AddContextToExceptionData(e);
            }

            // Add any data from Data dict
            if (e.Data != null && e.Data.Keys != null && e.Data.Keys.Count > 0)
            {
                msg += "--- Data ---------\n";
                foreach (var key in e.Data.Keys)
                {
                    msg += key?.ToString() + ": " + e.Data[key]?.ToString() + "\n";
                }
            }

            // Stack trace        
            if (SharedUtils.HasValue(e.StackTrace))
            {
                msg += "--- StackTrace ---\n";
                msg += e.StackTrace + "\n";
            }

            // Log inner exception after
            if (e.InnerException != null)
            {
                // Each inner exception appends its own full block with the InnerException prefix
                // and an empty location, so a chain of three exceptions yields three sections.
                msg += GetLogMessage(string.Empty, e.InnerException, true);
            }

            return msg;
        }
    }
}
