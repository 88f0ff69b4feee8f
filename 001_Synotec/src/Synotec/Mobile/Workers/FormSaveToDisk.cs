/*
 * Saves a filled-in form to disk and, when it is completed, turns it into a submission. SaveForm
 * runs post-processing, then ExportInstance serializes the instance through FormAnswerVisitor and
 * writes it. If the form is being completed, it also removes unused media, stores remembered
 * answers and calls SendSubmission. During serialization the visitor collects history answers,
 * referenced media file names, data source binds and global value binds from node attributes.
 * SendSubmission marks the entry complete, updates tasks, history and global values, and applies
 * data source binds through ProcessDataSourceBindings, reverting the entry flags if a step throws.
 * Dispose drops the form references only after both the transfer flag and the bindings flag are
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services.Locale;
using NRosa.Form.Api;
using NRosa.Model.Xform;
using NRosa.Xform.Util;
using ODKCollect.Logic;
using ServiceStack;

namespace Synotec.Mobile.Workers;

public class FormSaveToDisk : IDisposable
{
	/// <summary>
	/// Result codes; SaveForm returns SAVED when ExportInstance finishes and SAVE_ERROR when it
	/// throws.
	/// </summary>
	public const int SAVED = 500;
	public const int SAVE_ERROR = 501;
	public const int VALIDATE_ERROR = 502;
	public const int VALIDATED = 503;
	public string ErrorMessage { get; set; }

	private FormPR _pr;
	private FormEntry _entry;
	private FormController _fc;
	/// <summary>
	/// Set at the end of a successful SendSubmission; together with _dsBindingsProcessed it gates
	/// Dispose.
	/// </summary>
	public bool _transferSent;
	public bool _dsBindingsProcessed;

	/// <summary>
	/// Captures the presenter's entry and controller into fields first, because ExportInstance,
	/// SendSubmission and ProcessDataSourceBindings all read them from there.
	/// </summary>
	public int SaveForm(FormPR pr, bool markComplete)
	{
		_pr = pr;
		_entry = pr.FormEntry;
		_fc = pr.FormController;
		_fc.PostProcessInstance();
		int retVal = 0;

		try
		{
			ExportInstance(markComplete);
			retVal = SAVED;
		}
		catch (Exception ex)
		{
			AppConfig.Logger.Error(ex, null, true);
			retVal = SAVE_ERROR;
		}
		// Published whether the save succeeded or failed, so the drafts list refreshes in both
		// cases.
		AppConfig.MessengerHub.Publish(new DSUpdateEndMessage() { DataSourceId = AppDataSource.ENTRY_DRAFTS });
		return retVal;
	}

	private void ExportInstance(bool markCompleted)
	{
		string instanceXml = null;
		FormAnswerVisitor visitor = null;
		// One history entry is shared between the visitor, which fills its answers and title, and
		// SendSubmission, which saves or deletes it.
		HistoryEntry hist = HistoryEntry.New(_pr.Model);

		try
		{
			visitor = new FormAnswerVisitor(hist, _fc, _pr.Model.Config.HistoryDataName);
			// Serializing the instance is also what fills the visitor's FileNames, BoundDSs and
			// BoundGlobals, so those lists are only valid after this call.
			instanceXml = _fc.GetSubmissionXml(visitor, false);

			//Export the instance and check if there are errors
			AppConfig.FileSystem.FileWriteText(_entry.InstanceXmlPath, instanceXml, AppConfig.UseEncryption);

			_entry.SavedDateTime = CoreTime.UtcNow;
			if (hist.DisplayTitle.SharedHasValue())
			{
				_entry.DisplayTitle = hist.DisplayTitle;
			}
			if (_pr.Model.Config.LogUserLocation && AppConfig.Geo.LastPosition != null)
			{
				_entry.Latitude = AppConfig.Geo.LastPosition.Latitude;
				_entry.Longitude = AppConfig.Geo.LastPosition.Longitude;
			}

			_entry.Save();

			//If completing form:
			if (markCompleted)
			{
				// visitor.FileNames holds every media file the answers still reference; the
				// entry's other files are removed.
				FormEntry.DeleteIrrelevantMediaFiles(_entry.Id, visitor.FileNames);
				if (AppConfig.User.RememberAnswers)
				{
					// A second pass with no history entry and the remembered-only flag set
					// produces the XML that later prefills new entries of this form.
					string rememberedInstanceXml = _fc.GetSubmissionXml(new FormAnswerVisitor(null, _fc, _pr.Model.Config.HistoryDataName), true);
					FileSystemBase fs = AppConfig.FileSystem;
					if (fs.FileExists(_pr.Model.RememberedInstanceXmlPath))
					{
						fs.FileDelete(_pr.Model.RememberedInstanceXmlPath);
					}
					fs.FileWriteText(_pr.Model.RememberedInstanceXmlPath, rememberedInstanceXml, AppConfig.UseEncryption);

					List<string> formMediaFiles = FormEntry.GetFileList(_entry.Id, true);
					if (formMediaFiles.Count != 0)
					{
						// The remembered media folder is emptied and rebuilt only when the entry
						// has files, so it keeps exactly the current set.
						fs.DirectoryDelete(_pr.Model.RememberedFilesDirectoryPath);
						fs.DirectoryCreate(_pr.Model.RememberedFilesDirectoryPath);
						foreach (string remFile in formMediaFiles)
						{
							string from = Path.Combine(_entry.DataDirectory, remFile);
							string to = Path.Combine(_pr.Model.RememberedFilesDirectoryPath, remFile);
							fs.FileCopy(from, to);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			AppConfig.Logger.Error(ex, null, true);
			if (instanceXml.SharedHasValue())
			{
				ex.Data["InstanceXml"] = instanceXml;
				_entry.Save();
			}
			// The error is swallowed and submission still proceeds only in one case: the XML was
			// produced, the failure was not an IOException, and the form is being completed. For
			// example, a non-IO error in the remembered-answers step still lets the form be
			// submitted.
			if (!instanceXml.SharedHasValue() || ex is IOException || !markCompleted)
			{
				throw;
			}
		}

		//Export the submission
		if (markCompleted)
		{
			SendSubmission(instanceXml, visitor, hist);
		}
	}

	/// <summary>
	/// The entry is saved as complete before the submission file is written, and NeedsTransfer is
	/// set after it. The original values are kept so the catch block can restore all three flags.
	/// </summary>
	public void SendSubmission(string submissionXml, FormAnswerVisitor visitor, HistoryEntry hist)
	{
		//Save old values and mark complete
		DateTime origTime = _entry.CompleteTime;
		bool origComplete = _entry.IsComplete;
		bool origTransfer = _entry.NeedsTransfer;
		bool needTransferTrigger = false;
		try
		{
			_entry.CompleteTime = CoreTime.UtcNow;
			_entry.IsComplete = true;
			_entry.Save();

			//Export the instance and check if there are errors
			AppConfig.FileSystem.FileWriteText(_entry.SubmissionXmlPath, submissionXml, AppConfig.UseEncryption);

			//Mark that the entry should be transferred
			_entry.NeedsTransfer = !_pr.Model.Config.NoUpload;
			// With NoUpload configured, NeedsTransfer stays false, so no upload is scheduled
			// below.
			_entry.Save();

			// If from task, mark activity as complete
			if (_entry.TaskId != Guid.Empty)
			{
				TaskActivity act = TaskActivity.Get(_entry.TaskId, _entry.ActivitySeqNo);
				if (act != null)
				{
					act.CompleteTime = _entry.CompleteTime;
					act.OutcomeId = _entry.Id;
					act.Update();
				}

				Task t = Task.Get(_entry.TaskId);
				var activities = TaskActivity.GetActivities(_entry.TaskId);
				// The task is only auto-completed when every one of its activities reports
				// complete, including the one just updated.
				if (t?.AutoComplete == true && activities != null && activities.All(a => a.IsComplete))
				{
					t.CompleteTask();

					//Message to refresh tasks list view and alert transfer worker
					AppConfig.MessengerHub.Publish(new DSUpdateEndMessage() { DataSourceId = AppDataSource.TASKS_OPEN });
					TransferScheduler.TaskUpdate(t);
					needTransferTrigger = true;
				}
			}

			//Previous submission was successful, save
			if (_pr.Model.Config.CanKeepHistory)
			{
				hist.Save(_entry, _pr.Model.Config.HistoryDays);
			}

			if (visitor.BoundGlobals.Count > 0)
			{
				foreach (GlobalValBind b in visitor.BoundGlobals)
				{
					// The raw value is preferred; the display text is used only when the raw value
					// is null.
					AppConfig.GlobalValues[b.Key] = b.Answer.RawValue ?? b.Answer.Value;
				}
				AppConfig.GlobalValues.Save();
			}

			if (visitor.BoundDSs.Count > 0)
			{
				// ProcessDataSourceBindings sets _dsBindingsProcessed. When there are no binds it
				// is not called, and that flag stays as it was.
				ProcessDataSourceBindings(visitor.BoundDSs);
			}
		}
		catch (Exception ex)
		{
			ex.Data["SubmissionXml"] = submissionXml;
			AppConfig.Logger.Error(ex, null, true);

			//Revert
			_entry.CompleteTime = origTime;
			_entry.IsComplete = origComplete;
			_entry.NeedsTransfer = origTransfer;
			_entry.Save();
			if (_entry.TaskId != Guid.Empty)
			{
				TaskActivity act = TaskActivity.Get(_entry.TaskId, _entry.ActivitySeqNo);
				if (act != null)
				{
					act.IsComplete = false;
					act.OutcomeId = _entry.Id;
					act.Update();
				}
			}
			hist.Delete(false);

			// A task completion may already have been scheduled before the failure, so the
			// transfer worker is still prompted before rethrowing.
			if (needTransferTrigger)
			{
				TransferWorker.CheckForUpdates(null, false, true);
			}
			throw;
		}

		// Reached only on success; needTransferTrigger may already be true from an auto-completed
		// task.
		if (_entry.NeedsTransfer)
		{
			//Launch the TransferWorker to go send it
			TransferScheduler.EntryUpload(_entry);
			needTransferTrigger = true;
		}
		if (needTransferTrigger)
		{
			TransferWorker.CheckForUpdates(null, false, _pr.Model.Config.NoUpload);
		}
		// Dispose clears references only if _dsBindingsProcessed is also set.
		_transferSent = true;
		Dispose();
	}

	/// <summary>
	/// Runs in two passes. The first pass validates one bind per data source id and announces start
	/// messages. The second pass loads each source under its lock, applies upserts and deletes,
	/// flushes the changed columns, and publishes an end message per source.
	/// </summary>
	public void ProcessDataSourceBindings(List<DSBind> dsBinds)
	{
		//Notify status
		if (AppConfig.WebForm != null)
		{
			// Returns before any work and without setting _dsBindingsProcessed.
			return;
		}
		List<DSUpdateStartMessage> updateStarting = new List<DSUpdateStartMessage>();
		// Binds are checked once per data source id; a bind without columns or with an unknown
		// source has its Id set to Guid.Empty, which excludes it from the second pass.
		foreach (var grp in dsBinds.GroupBy(d => d.Id))
		{
			DSBind bind = grp.First();
			try
			{
				if (bind.ColumnBinds == null || bind.ColumnBinds.Count == 0)
				{
					bind.Id = Guid.Empty;
					continue;
				}
				DataSource ds = DataSource.Get(bind.Id);
				if (ds == null)
				{
					bind.Id = Guid.Empty;
					continue;
				}
				updateStarting.Add(new DSUpdateStartMessage() { DataSourceId = bind.Id });
			}
			catch (Exception ex)
			{
				AppConfig.MessengerHub.Publish(new DSUpdateEndMessage() { DataSourceId = bind.Id, ErrorMessage = ex.Message });
				throw;
			}
		}

		// All start messages go out before any source is processed, so listeners see every
		// affected source as busy first.
		foreach (DSUpdateStartMessage ds in updateStarting)
		{
			AppConfig.MessengerHub.Publish(ds);
		}
		//do the work
		foreach (var byId in dsBinds.Where(d => d.Id != Guid.Empty).GroupBy(d => d.Id))
		{
			//For each data source processed, notify completion
			var id = byId.Key;
			var endMsg = new DSUpdateEndMessage() { DataSourceId = id };

			try
			{
				DataSource ds = DataSource.Get(id);
				if (ds == null)
				{
					continue;
				}

				// Rows are loaded, edited and flushed while holding the source's lock object, so
				// other holders of that lock do not interleave with the edit.
				lock (ds.GetLockObj())
				{
					List<int> colsToLoad = ds.AllColumnIndexes;
					// colsToSave starts as every column. Edits to existing rows narrow it to the
					// edited binds' columns, but any added or removed row resets it to all columns
					// before the flush.
					List<int> colsToSave = colsToLoad;
					bool newRowsAdded = false;

					// All columns are loaded so that new rows can be filled across every header
					// and the whole row set can be rewritten.
					ds.LoadRows(colsToLoad, false, null);

					// Counts every bind of this source in BindType order, including ones skipped
					// below, and is used to make keys of multiple new rows unique.
					var rowCounter = -1;
					bool newDataAdded = false; //change detection

					foreach (var dsBind in byId.OrderBy(g => g.BindType))
					{
						rowCounter++;
						RowData rowToUpdate = null;
						//Binds without a row id are skipped for the provider with ID 41567

						if (AppConfig.Provider.Id == 41567 && string.IsNullOrEmpty(dsBind.BoundRowId))
						{
							continue;
						}

						// `update` is true when the bind carries no row id (empty or "0"); for an
						// Upsert that means a new row is appended. Otherwise the existing row must
						// be found, or the bind is skipped.
						bool update = string.IsNullOrEmpty(dsBind.BoundRowId) || dsBind.BoundRowId == "0";
						if (!update)
						{
							// Rows are matched by comparing each row's Value() to the bound row
							// id.
							rowToUpdate = ds.Rows.FirstOrDefault(c => c.Value() == dsBind.BoundRowId);
							if (rowToUpdate == null)
							{
								continue;
							}
						}

						var colBinds = dsBind.ColumnBinds;

						if (dsBind.BindType == FormElementBindType.Upsert)
						{
							if (update)
							{
								rowToUpdate = new RowData
								{
									Data = new List<string>(ds.Headers.Count)
								};
								// A new row gets one empty string per header, so every column
								// index below the header count can be assigned.
								for (int idx = 0; idx < ds.Headers.Count; idx++)
								{
									rowToUpdate.Data.Add(string.Empty);
								}
								// First column is the entry id
								rowToUpdate.Data[0] = _entry.Id.ToString().ToLowerSafe();

								// handle multi upsert
								if (rowCounter > 0)
								{
									// Example: a second new upsert row from the same entry,
									// reached at counter 1, gets the key "<entry id>-1"; the
									// first, at counter 0, keeps the plain entry id.
									rowToUpdate.Data[0] += "-" + rowCounter;
								}

								ds.Rows.Add(rowToUpdate);
								newRowsAdded = true; //scream for save all
							}
							else
							{
								//save only columns for this node
								colsToSave = (colsToSave == colsToLoad
									? colBinds.Select(c => c.ColumnIndex)
									: colsToSave.Union(colBinds.Select(c => c.ColumnIndex))).ToList();
							}

							foreach (DSColumnBind colBind in colBinds)
							{
								// Raw value first, display text as fallback; both null when the
								// column has no answer.
								var rawAnswerAsText = colBind.Answer?.RawValue ?? colBind.Answer?.Value;

								// An empty answer for column 0 stops writing the remaining columns
								// of this bind. A new row already added keeps its entry-id key.
								if (colBind.ColumnIndex == 0)
								{
									if (!rawAnswerAsText.SharedHasValue())
									{
										break;
									}
								}

								// Indexes outside 0 to Data.Count minus 1 are logged and skipped
								// rather than written.
								if (rowToUpdate.Data.Count > colBind.ColumnIndex
									&& colBind.ColumnIndex >= 0)
								{

									// File answers are stored as the entry's file URL, and that
									// URL is mapped to the local file path in the loader cache.
									if (colBind.Answer.IsFileAnswer() && (rawAnswerAsText.SharedHasValue()))
									{
										string fileUrl = FormEntry.GetFileUrl(_entry.Id, rawAnswerAsText);
										FileLoader.AddToCache(fileUrl, FormEntry.GetFilePath(_entry.Id, rawAnswerAsText));
										rawAnswerAsText = fileUrl;
									}
									rowToUpdate.Data[colBind.ColumnIndex] = rawAnswerAsText;
									newDataAdded = true;
								}
								else
								{
									AppConfig.Logger.Error($"Entry: {_entry.Id}, DS: {ds.Id}, Col {colBind.ColumnIndex} not found", null, false);
								}
							}

						}
						else if (dsBind.BindType == FormElementBindType.Delete && rowToUpdate != null)
						{
							// Deleting changes the row set, so it is treated like an added row and
							// forces all columns to be saved.
							ds.Rows.Remove(rowToUpdate);
							newRowsAdded = newDataAdded = true;
						}
					}

					// Example: edits to existing rows on columns 1,3 and then 3,5 save only
					// [1,3,5]; any add or delete saves every column.
					if (newDataAdded)
					{
						// might as well flush to disk now while we have data loaded in memory
						if (newRowsAdded)
						{
							// so all columns need upsert
							colsToSave = colsToLoad;
						}
						ds.ShardRowsToDisk(ds.Rows, colsToSave);
					}
				}

				// Set on every source that reaches here, whether or not rows changed; an exception
				// instead reports the message and moves on to the next source.
				endMsg.DataSourceChanged = true;
				AppConfig.MessengerHub.Publish(endMsg);
			}
			catch (Exception ex)
			{
				endMsg.ErrorMessage = ex.Message.StripSynotecMentions();
				AppConfig.MessengerHub.Publish(endMsg);
			}
		}

		_dsBindingsProcessed = true;
		Dispose();
	}

	/// <summary>
	/// Called after each of the two completion steps; references are cleared only when both flags
	/// are true.
	/// </summary>
	public void Dispose()
	{
		//release references once both the transfer and the data source bindings are done
		if (_transferSent && _dsBindingsProcessed)
		{
			_fc = null;
			_pr = null;
			_entry = null;
		}
	}
}

#region Form Binder Class

/// <summary>
/// A serializing visitor that, beside producing the XML node, records per-node answers and binds
/// that the save worker consumes after serialization.
/// </summary>
public class FormAnswerVisitor : XFormSerializingVisitor
{
	/// <summary>
	/// Ensures only the first failing node's name is attached to the exception as it propagates.
	/// </summary>
	private bool loggedFailNode = false;

	/// <summary>
	/// A null history entry is allowed, as for remembered answers; then no answers or title are
	/// recorded.
	/// </summary>
	public FormAnswerVisitor(HistoryEntry hist, FormController fc, string titleDataName) : base()
	{
		Controller = fc;
		TitleDataName = titleDataName;
		HistoryEntry = hist;
		if (hist != null)
		{
			HistoryEntry.Answers = new List<FormAnswer>();
		}
		BoundDSs = new List<DSBind>();
		BoundGlobals = new List<GlobalValBind>();
		FileNames = new List<string>();
	}

	public List<string> FileNames { get; private set; }
	public HistoryEntry HistoryEntry { get; private set; }
	public string TitleDataName { get; private set; }
	public FormController Controller { get; private set; }
	public List<DSBind> BoundDSs { get; set; }
	public List<GlobalValBind> BoundGlobals { get; set; }

	/// <summary>
	/// Wraps ProcessNode to add diagnostic data to exceptions before rethrowing them unchanged.
	/// </summary>
	public override XElement SerializeNode(TreeElement instanceNode, bool rememberedOnly = false)
	{
		try
		{
			return ProcessNode(instanceNode, rememberedOnly);
		}
		catch (Exception ex)
		{
			if (!loggedFailNode && instanceNode != null)
			{
				ex.Data["FailNode"] = instanceNode.Name;
				loggedFailNode = true;
			}

			// For the node named "data", the whole tree is dumped as JSON; a failure of the dump
			// is stored as text instead of masking the original error.
			if (instanceNode != null && instanceNode.Name == "data")
			{
				try
				{
					ex.Data["Instance"] = instanceNode.ToJson();
				}
				catch (Exception ex2)
				{
					ex.Data["Instance"] = "Failed to dump instance tree: " + ex2.Message + "\n" + ex2.StackTrace;
					//Right now, this, specifically, is non-essential data
				}
			}
			throw;
		}
	}

	private XElement ProcessNode(TreeElement instanceNode, bool rememberedOnly = false)
	{
		// The base serializer runs first; everything below only gathers side data and returns its
		// node unchanged.
		XElement node = base.SerializeNode(instanceNode, rememberedOnly);

		//Build Answers for History
		IAnswerData ad = instanceNode.GetValue();
		// Defaults to a text answer with the serialized raw value and the display text, or an
		// empty string when there is no answer.
		FormAnswer fa = new FormAnswer()
		{
			RawValue = XFormAnswerDataSerializer.SerializeAnswerData(ad),
			Name = instanceNode.Name,
			Value = ad == null ? string.Empty : ad.GetDisplayText(),
			Type = FormElementType.Text
		};
		if (instanceNode.GetValue() != null)
		{
			FormElementBase fRef = FindElement(Controller.FormDef, instanceNode.GetRef());
			if (fRef != null)
			{
				if (fRef is QuestionDef)
				{
					QuestionDef qDef = (QuestionDef)fRef;
					var value = ad == null ? null : ad.UnPack();
					switch (qDef.ControlType)
					{
						// Control types 10, 12, 13 and 14 map to image, audio, video and file
						// answers, and their file names are collected once each for media cleanup.
						case 10:
							fa.Type = FormElementType.Image;
							string imgFn = value as string;
							if (imgFn.SharedHasValue())
							{
								if (imgFn.Contains("|"))
								{
									// Only the part before the first pipe is the file name; for
									// example "a.jpg|x" records "a.jpg".
									imgFn = imgFn.Split('|')[0];
								}
								FileNames.AddIfNotExists(imgFn);
							}
							break;
						case 12:
							fa.Type = FormElementType.Audio;
							string audioFn = value as string;
							if (audioFn.SharedHasValue())
							{
								FileNames.AddIfNotExists(audioFn);
							}
							break;
						case 13:
							fa.Type = FormElementType.Video;
							string videoFn = value as string;
							if (videoFn.SharedHasValue())
							{
								FileNames.AddIfNotExists(videoFn);
							}
							break;
						case 14:
							fa.Type = FormElementType.File;
							string f = value as string;
							if (f.SharedHasValue())
							{
								FileNames.AddIfNotExists(f);
							}
							break;
						case 1:
						case 2:
						case 3:
							if (qDef.AppearanceAttr?.StartsWithIgnoreCase("task|") == true)
							{
								fa.Type = FormElementType.FormTask;

								//The third part of the pipe-separated answer becomes the value
								string[] areaParams = fa.Value.Split('|');
								// Example: an answer "a|b|c" keeps "c"; "a|b" becomes an empty
								// string.
								if (areaParams.Length > 2)
								{
									fa.Value = areaParams[2];
								}
								else
								{
									fa.Value = string.Empty;
								}


							}
							else
							{
								fa.Type = HistoryEntry.NRosaElementMap[instanceNode.DataType];
							}
							break;
					}

					// Single-choice answers show the data source's title text when the question
					// has a data source, and the choice's own display text otherwise.
					if (fa.Type == FormElementType.SelectOne)
					{
						if (ad.Value is Selection sel)
						{
							if (sel.choice != null)
							{
								if (qDef.DataSource != null)
								{
									fa.Value = qDef.DataSource.GetTextForDisplayAt(sel.choice, RowDisplayPosition.Title);
								}
								else
								{
									fa.Value = sel.choice.GetRawDisplayText(Controller.FormDef);
								}
							}
						}
					}
					FormEntryCaption caption = new FormEntryCaption();
					caption.SetForm(Controller.FormDef);
					caption.SetElement(fRef);
					fa.QuestionText = caption.GetQuestionText(fRef.TextID, instanceNode.GetRef());
				}
				else if (instanceNode.DataType == 0)
				{
					//This could be repeat instance
					GroupDef gRef = FormDef.FindGroupByRef(instanceNode.GetRef(), Controller.FormDef);
					if (gRef != null)
					{
						fa.QuestionText = GetGroupText(gRef);
						// Groups found for value-less nodes are recorded as repeat groups or plain
						// groups, depending on whether the node is repeatable.
						fa.Type = instanceNode.Repeatable ? FormElementType.RepeatGroup : FormElementType.Group;
					}
				}

				if (HistoryEntry != null)
				{
					HistoryEntry.Answers.Add(fa);
					if (fa.Name == TitleDataName)
					{
						HistoryEntry.DisplayTitle = fa.Value;
					}
				}
			}

			//Make sure we check the title node regardless of data type in case the form design is messing us up
			if (HistoryEntry != null && fa.Name == TitleDataName)
			{
				HistoryEntry.DisplayTitle = fa.Value;
			}
		}

		//Binders
		QuestionDef def = FormDef.FindQuestionByRef(instanceNode.GetRef(), Controller.FormDef, true);
		string appearance = def?.AppearanceAttr;
		// Nodes with a table or gallery appearance never create a multi-row bind.
		var isTable = appearance == "table" || appearance == "gallery";

		//multidata binding .. don't honor unless non-table layout
		TreeElement sListIdAttr = instanceNode.GetAttribute(null, "slistid");
		if (sListIdAttr != null && !isTable)
		{
			TreeElement bindTypeAttr = instanceNode.GetAttribute(null, "slistbindtype");
			if (bindTypeAttr != null)
			{
				string bindType = bindTypeAttr.GetValue().Value as string;
				Guid id = Guid.Empty;
				// Enum.Parse throws for a bind type name that is not in FormElementBindType, which
				// fails serialization. The node's raw answer becomes the row id used by upserts.
				if (bindType != "None" && Guid.TryParse(sListIdAttr.GetValue().Value as string, out id))
				{
					BoundDSs.Add(new DSBind()
					{
						Id = id,
						BindType = (FormElementBindType)Enum.Parse(typeof(FormElementBindType), bindType),
						BoundRowId = fa.RawValue, //Used for upsert
						ColumnBinds = new List<DSColumnBind>(),
						KeyDataName = fa.Name
					});
				}
			}
		}

		//single data / multi column binding
		TreeElement sListBindAttr = instanceNode.GetAttribute(null, "slistbind");
		// A column bind attaches to the most recent matching DSBind, so the node carrying
		// "slistid" must be serialized before its column nodes, or the column is dropped.
		if (sListBindAttr != null && node != null)
		{
			DSBind binder = null;
			var sListBindDsParts = (sListBindAttr.GetValue().Value as string).Split('|');
			Guid dsId = Guid.Empty;
			// The attribute value is "<data source id>|<column index>"; for example "…|3" writes
			// column 3. A non-numeric index makes int.Parse throw.
			if (Guid.TryParse(sListBindDsParts[0], out dsId))
			{
				TreeElement bindByFieldNameAttr = instanceNode.GetAttribute(null, "dsfieldbind");

				if (bindByFieldNameAttr != null)
				{
					var dsField = bindByFieldNameAttr.GetValue().Value as string;

					// With "dsfieldbind", the bind is also matched case-insensitively on its key
					// node name, allowing several binds to the same source.
					binder = BoundDSs.LastOrDefault(l => l.Id == dsId &&
					SharedUtils.FastEqualsIgnoreCase(l.KeyDataName, dsField));

				}
				else
				{
					binder = BoundDSs.LastOrDefault(l => l.Id == dsId);
				}

				if (binder != null)
				{
					binder.ColumnBinds.Add(new DSColumnBind()
					{
						ColumnIndex = int.Parse(sListBindDsParts[1]),
						Answer = fa
					});
				}
			}
		}

		//global value binding
		TreeElement gbindattr = instanceNode.GetAttribute(null, "globalbind");
		// Only the key is stored here; SendSubmission writes the answer into the global values
		// after a successful submission.
		if (gbindattr != null)
		{
			var key = gbindattr.GetValue().Value as string;
			BoundGlobals.Add(new GlobalValBind()
			{
				Key = key,
				Answer = fa
			});
		}

		return node;
	}

	/// <summary>
	/// Depth-first search of the form definition; it returns the first element whose bound
	/// reference has the same names as the instance reference, or null.
	/// </summary>
	private FormElementBase FindElement(FormElementBase element, TreeReference instanceRef)
	{
		foreach (FormElementBase child in element.Children)
		{
			TreeReference childRef = child.Bind?.TreeRef;
			if (childRef != null && childRef.EqualNames(instanceRef))
			{
				return child;
			}
			if (child.Children != null)
			{
				FormElementBase found = FindElement(child, instanceRef);
				if (found != null)
				{
					return found;
				}
			}
		}
		return null;
	}

	private string GetGroupText(GroupDef gDef)
	{
		if (gDef == null)
		{
			return null;
		}
		// Groups without a text id use their inline label. Otherwise the long form of the
		// localized text is tried before the plain id, in the current or default locale.
		if (string.IsNullOrEmpty(gDef.TextID))
		{
			return gDef.LabelInnerText;
		}
		Localizer loc = Controller.FormDef.GetLocalizer();
		string locale = loc.GetLocale() ?? loc.GetDefaultLocale();
		string text = loc.GetRawText(locale, gDef.TextID + ";long");
		if (string.IsNullOrEmpty(text))
		{
			text = loc.GetRawText(locale, gDef.TextID);
		}
		return text;
	}
}

/// <summary>
/// One data source bind collected from a node; Guid.Empty in Id marks a bind skipped during
/// processing.
/// </summary>
public class DSBind
{
	public Guid Id { get; set; }
	public FormElementBindType BindType { get; set; }
	public string BoundRowId { get; set; }
	public List<DSColumnBind> ColumnBinds { get; set; }
	public string KeyDataName { get; set; }
}

/// <summary>
/// Writes one answer into one column of the bound row.
/// </summary>
public class DSColumnBind
{
	public int ColumnIndex { get; set; }
	public FormAnswer Answer { get; set; }
}

/// <summary>
/// Pairs a global value key with the answer that will be stored under it.
/// </summary>
public class GlobalValBind
{
	public string Key { get; set; }
	public FormAnswer Answer { get; set; }
}

#endregion
