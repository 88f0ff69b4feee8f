/*
 * Turns screen keys, entries, tasks, documents, files and screen-design interactions into
 * NavigateRequest values, each an AppView plus positional parameters built by To. When a lookup
 * fails, an opener returns null and puts a user-facing message from AppStrings.Current in
 * errorMessage; on success errorMessage is empty. NavigateInteraction dispatches on
 * InteractionType, either to the other openers or by building external-app requests directly, and
 * turns exceptions into a null result. The document and file openers queue a download and start
 * TransferWorker when the file is not on the device yet.
 */
using System;
using System.Collections.Generic;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;
using Synotec.Mobile.Workers;
using NRosa.Core.Model.Condition;
using Task = Synotec.Mobile.Models.Task;

namespace Synotec.Mobile.Abstraction
{
	public class NavigateRequest
	{
		public AppView AppView { get; set; }
		/// <summary>
		/// Positional arguments whose meaning depends on AppView. For example, Form takes entry id
		/// (or null), screen and field params, while MapDisplay takes location, title, a flag and
		/// map type.
		/// </summary>
		public object[] Parameters { get; set; }

		/// <summary>
		/// Private, so instances come only from To, which guarantees Parameters is non-null when
		/// created.
		/// </summary>
		private NavigateRequest() { }

		public static NavigateRequest To(AppView appView, params object[] parameters)
		{
			return new NavigateRequest
			{
				AppView = appView,
				Parameters = parameters ?? Array.Empty<object>(),
			};
		}

		public static NavigateRequest OpenScreen(Guid screenKey, string keyValue, out string errorMessage)
		{
			// Built-in screens map to fixed views without a Screen lookup. An unrecognised
			// built-in key falls through to null with an empty message.
			if (CommonConstants.IsBuiltinAppScreen(screenKey))
			{
				errorMessage = string.Empty;

				if (screenKey == CommonConstants.SCREEN_SETTINGS)
					return To(AppView.Settings);
				if (screenKey == CommonConstants.SCREEN_ENTRY_DRAFTS)
					return To(AppView.SavedEntries);
				if (screenKey == CommonConstants.SCREEN_ENTRY_HISTORY)
					return To(AppView.History);
				if (screenKey == CommonConstants.SCREEN_TASKS)
					return To(AppView.Tasks);
				if (screenKey == CommonConstants.SCREEN_TASK_DETAILS)
				{
					if (!Guid.TryParse(keyValue, out var taskId))
					{
						errorMessage = AppStrings.Current.TaskNoLongerAvailable;
						return null;
					}

					var task = Task.Get(taskId);
					// Unlike OpenTask, task details opened as a screen also refuse rejected or
					// completed tasks.
					if (task == null || task.Status.In(TaskStatus.Rejected, TaskStatus.Completed))
					{
						errorMessage = AppStrings.Current.TaskNoLongerAvailable;
						return null;
					}

					return To(AppView.TaskDetail, taskId);
				}

				return null;
			}

			// Other screens resolve to their latest version, and the dispatch is on ScreenType.
			var screen = Screen.GetLatest<Screen>(screenKey);
			if (screen == null)
			{
				errorMessage = AppStrings.Current.ScreenNotAvailable;
				return null;
			}

			if (screen.ScreenType == ScreenType.Form)
			{
				// For form screens, keyValue is parsed into field parameters that prefill the
				// form; an empty keyValue gives null.
				return OpenFormScreen(screenKey, keyValue.HasValue() ? keyValue.ParseKeyValuesForScreenParams() : null, out errorMessage);
			}

			errorMessage = string.Empty;
			if (screen.ScreenType == ScreenType.Detail)
			{
				return To(AppView.Detail, screen.Id, keyValue);
			}
			if (screen.ScreenType == ScreenType.Listing)
			{
				return To(AppView.Listing, screen.Id, keyValue);
			}
			if (screen.ScreenType == ScreenType.IconBoard)
			{
				return To(AppView.IconBoard, screen.Id);
			}
			if (screen.ScreenType == ScreenType.Mapping)
			{
				return To(AppView.Mapping, screen.Id, keyValue);
			}

			// errorMessage is already empty here; when called from NavigateInteraction, this
			// exception is caught and logged there.
			throw new Exception("Unimplemented screen type: " + screen.ScreenType);
		}

		public static NavigateRequest OpenFormScreen(Guid screenKey, List<KeyValue> fieldParams, out string errorMessage)
		{
			var screen = Screen.GetLatest<FormScreen>(screenKey);
			if (screen == null)
			{
				errorMessage = AppStrings.Current.ScreenNotAvailable;
				return null;
			}

			errorMessage = string.Empty;
			// The null first parameter marks a new form with no existing entry id.
			return To(AppView.Form, null, screen, fieldParams);
		}

		public static NavigateRequest OpenEntry(Guid entryId, out string errorMessage)
		{
			var entry = Models.FormEntry.Get(entryId);
			if (entry == null)
			{
				errorMessage = AppStrings.Current.FormEntryNoLongerAvailable;
				return null;
			}

			// The screen is fetched with Get by the entry's FormId rather than with GetLatest by
			// key.
			var screen = Screen.Get<FormScreen>(entry.FormId);
			if (screen == null)
			{
				errorMessage = AppStrings.Current.ScreenNotAvailable;
				return null;
			}

			errorMessage = string.Empty;
			return To(AppView.Form, entry.Id, screen, null, true);
		}

		public static NavigateRequest NavigateInteraction(ScreenDesignInteraction interaction, string title, out string errorMessage)
		{
			try
			{
				// With no interaction, the result is null with no message, so the caller simply
				// does nothing.
				if (interaction == null || interaction.InteractionType == InteractionType.None)
				{
					errorMessage = string.Empty;
					return null;
				}

				if (interaction.InteractionType == InteractionType.OpenDoc)
				{
					var docId = interaction.GetOpenKey();
					// When GetOpenKey yields Guid.Empty, the raw InteractValue is passed instead,
					// and OpenDocOrDownload then tries it as a Guid or else as a string lookup.
					return OpenDocOrDownload(docId != Guid.Empty ? docId.ToString() : interaction.InteractValue, out errorMessage);
				}

				if (interaction.InteractionType == InteractionType.OpenScreen)
				{
					return OpenScreen(interaction.GetOpenKey(), interaction.InteractValue, out errorMessage);
				}

				if (interaction.InteractionType == InteractionType.OpenEntry)
				{
					return OpenEntry(Guid.Parse(interaction.InteractValue), out errorMessage);
				}

				if (interaction.InteractionType == InteractionType.PrintFormEntry)
				{
					return PrintFormEntry(Guid.Parse(interaction.InteractValue), out errorMessage);
				}

				if (interaction.InteractionType == InteractionType.OpenTask)
				{
					return OpenTask(Guid.Parse(interaction.InteractValue), out errorMessage);
				}

				if (interaction.InteractionType == InteractionType.CreateEmail)
				{
					errorMessage = string.Empty;
					return To(AppView.ExtEmail, interaction.InteractValue);
				}

				if (interaction.InteractionType == InteractionType.CreateSMS)
				{
					errorMessage = string.Empty;
					return To(AppView.ExtSms, interaction.InteractValue);
				}

				if (interaction.InteractionType == InteractionType.Dialer)
				{
					var interactValue = interaction.InteractValue.ExtractPhone();
					// An extracted value of "0" is treated as a missing number.
					if (interactValue == "0")
					{
						errorMessage = AppStrings.Current.MissingOrInvalidPhoneNumber;
						return null;
					}

					errorMessage = string.Empty;
					return To(AppView.ExtDialer, interactValue);
				}

				if (interaction.InteractionType == InteractionType.OpenWeb)
				{
					var url = interaction.InteractValue;
					if (url.HasValue())
					{
						// The URL text is evaluated as a formula before opening, so it can contain
						// computed parts.
						url = FormulaUtils.EvalText(new EvaluationContext(true), url, null, null, false, null, null);
					}

					errorMessage = string.Empty;
					return To(AppView.ExtWeb, url);
				}

				if (interaction.InteractionType == InteractionType.OpenURLInApp)
				{
					var url = interaction.InteractValue;
					if (url.HasValue())
					{
						url = FormulaUtils.EvalText(new EvaluationContext(true), url, null, null, false, null, null);
					}

					errorMessage = string.Empty;
					return To(AppView.WebDisplay, url);
				}

				if (interaction.InteractionType == InteractionType.ShowMapAddress)
				{
					var mapType = GeoMapType.Standard;
					// InteractValue has the form "location|MapTypeName", and the part after the
					// bar must be a GeoMapType member name. Enum.Parse throws on any other text,
					// and the catch below turns that into a null result.
					var value = interaction.InteractValue.Split('|');
					if (value.Length > 1)
					{
						mapType = (GeoMapType)Enum.Parse(typeof(GeoMapType), value[1]);
					}

					errorMessage = string.Empty;
					return To(AppView.MapDisplay, value[0], title, false, mapType);
				}

				if (interaction.InteractionType == InteractionType.ShowMapCoords)
				{
					var mapType = GeoMapType.Standard;
					var value = interaction.InteractValue.Split('|');
					if (value.Length > 1)
					{
						mapType = (GeoMapType)Enum.Parse(typeof(GeoMapType), value[1]);
					}

					// The coordinates are "latitude longitude", separated by a space and parsed
					// with SharedUtils.FormatCulture. For example, "10.5 20.25" gives Latitude
					// 10.5 and Longitude 20.25. A missing second number throws and ends in the
					// catch.
					var coords = value[0].Split(' ');
					var pt = new List<GeoPosition> { new GeoPosition { Latitude = double.Parse(coords[0], SharedUtils.FormatCulture), Longitude = double.Parse(coords[1], SharedUtils.FormatCulture), Title = title } };

					errorMessage = string.Empty;
					return To(AppView.MapDisplay, pt, title, false, mapType);
				}
			}
			catch (Exception e)
			{
				// Exceptions from Guid.Parse, double.Parse, Enum.Parse or indexing are logged only
				// at debug level. They then reach the shared null return with an empty message, as
				// unmatched interaction types do.
				AppConfig.Logger.Debug(e.Message, nameof(NavigateInteraction));
			}

			errorMessage = string.Empty;
			return null;
		}

		public static NavigateRequest PrintFormEntry(Guid entryId, out string errorMessage)
		{
			var entry = Models.FormEntry.Get(entryId);
			if (entry == null)
			{
				errorMessage = AppStrings.Current.FormEntryNoLongerAvailable;
				return null;
			}

			var screen = Screen.Get<FormScreen>(entry.FormId);
			if (screen == null)
			{
				errorMessage = AppStrings.Current.ScreenNotAvailable;
				return null;
			}

			// Only complete entries may be printed.
			if (!entry.IsComplete)
			{
				errorMessage = AppStrings.Current.FormEntryNotComplete;
				return null;
			}

			errorMessage = string.Empty;
			return To(AppView.FormEntryPrint, entryId);
		}

		/// <summary>
		/// Only checks that the task exists; its status is not checked here.
		/// </summary>
		public static NavigateRequest OpenTask(Guid taskId, out string errorMessage)
		{
			var task = Task.Get(taskId);
			if (task == null)
			{
				errorMessage = AppStrings.Current.TaskNoLongerAvailable;
				return null;
			}

			errorMessage = string.Empty;
			return To(AppView.TaskDetail, task.Id);
		}

		public static NavigateRequest OpenDocOrDownload(string docId, out string errorMessage)
		{
			// Standard users are refused before any document lookup.
			if (AppConfig.User?.Config?.UserType == UserType.Standard)
			{
				errorMessage = AppStrings.Current.UpgradeUserType;
				return null;
			}

			var doc = Guid.TryParse(docId, out var id)
				? DocDefinition.GetLatest(id)
				: DocDefinition.GetLatest(docId);

			if (doc == null)
			{
				errorMessage = AppStrings.Current.DocNoLongerAvailable;
				return null;
			}

			// The document is queued for download and the worker is started if idle, so a later
			// retry can succeed; for now the caller gets FileNotDownloaded.
			if (!doc.IsFileDownloaded)
			{
				errorMessage = AppStrings.Current.FileNotDownloaded;
				doc.ScheduleFileDownload();
				if (!TransferWorker.IsRunning)
				{
					TransferWorker.Start();
				}
				return null;
			}

			// The friendly name is the document name, an underscore, the first five characters of
			// its id, and the extension of the stored file. For example, name "Report" with id
			// "3f2a9…" and path "x.pdf" gives "Report_3f2a9.pdf".
			return OpenFileOrDownload(
				doc.DocFilePath,
				doc.Id,
				TransferType.DocFile,
				out errorMessage,
				doc.Name + "_" + doc.Id.ToString().Substring(0, 5) + System.IO.Path.GetExtension(doc.DocFilePath));
		}

		public static NavigateRequest OpenFileOrDownload(string filePath, Guid relatedId, TransferType type, out string errorMessage, string friendlyFileName = null)
		{
			if (!AppConfig.FileSystem.FileExists(filePath))
			{
				// Without a related id there is nothing to download against, so the file cannot be
				// opened.
				if (!relatedId.HasValue())
				{
					errorMessage = AppStrings.Current.CannotOpenFile;
					return null;
				}

				TransferScheduler.FileDownload(filePath, relatedId, type);
				if (!TransferWorker.IsRunning)
				{
					TransferWorker.Start();
				}
				errorMessage = AppStrings.Current.FileNotDownloaded;
				return null;
			}

			if (friendlyFileName.HasValue())
			{
				// The display name is made into a valid file name; an empty or null name is passed
				// through unchanged.
				friendlyFileName = friendlyFileName.ToValidFileName();
			}

			errorMessage = string.Empty;
			return To(AppView.ExtFileView, filePath, friendlyFileName);
		}
	}
}
