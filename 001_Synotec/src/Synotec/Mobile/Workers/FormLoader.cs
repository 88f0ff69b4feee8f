/*
 * Builds a FormController for a form screen. It reads the XForm layout, loads list choices from
 * downloaded data sources, parses the layout into a FormDef, fills the evaluation context with
 * built-in values, and then loads an existing or prefilled instance if one is given. LoadForm
 * drives the whole process. The layout's instance and body elements are kept in fields so
 * PopulateListItems can find list fields and their filters, and ImportData merges instance XML
 * into the FormDef. Date display formats are set on the static DateData, TimeData and DateTimeData
 * settings, so they apply to every form loaded afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Utils;
using NRosa.Form.Api;
using NRosa.Xform.Parse;
using NRosa.Xform.Util;
using ODKCollect.Logic;

using ServiceStack;
using ServiceStack.Text;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Utils;

namespace Synotec.Mobile.Workers
{
	public class FormLoader
	{
		private XElement _bodyRoot;
		private XElement _instanceRoot;
		public string ErrorMessage { get; set; }
		public bool TimeExecution { get; set; }
		/// <summary>
		/// On any caught failure, the error is logged, its message is stored in ErrorMessage, and
		/// null is returned. Order matters: _instanceRoot and _bodyRoot must be set before
		/// PopulateListItems reads them, and the FormDef is parsed from sources only after their
		/// choices are loaded.
		/// </summary>
		public FormController LoadForm(FormScreen formdefn, string instanceXmlPath, List<KeyValue> fieldParams, Guid entryId, List<FormStepResult> stepResults, bool isReadOnlyMode, IWorker worker)
		{
			FormEntryController formEntryController = null;
			FormDef formDef = null;
			this.TimeExecution = true;
			DateData.DisplayFormat = "dd-MM-yyyy";
			TimeData.DisplayFormat = "HH:mm";
			DateTimeData.DisplayFormat = "dd-MM-yyyy HH:mm";
			// Provider formats replace the defaults only when a date format is configured; in that
			// case the time format is taken as well, even if it is empty.
			if(!string.IsNullOrEmpty(AppConfig.Provider.Config.DateFormat))
			{
				DateData.DisplayFormat = AppConfig.Provider.Config.DateFormat;
				TimeData.DisplayFormat = AppConfig.Provider.Config.TimeFormat;
				DateTimeData.DisplayFormat = AppConfig.Provider.Config.GetDateTimeFormat();
			}
			System.Diagnostics.Stopwatch stopwatch = null;
			if(this.TimeExecution)
			{
				stopwatch = System.Diagnostics.Stopwatch.StartNew();
			}
			try
			{
				XElement layout = XElement.Parse(AppConfig.FileSystem.FileReadText(formdefn.LayoutJsvPath, AppConfig.UseEncryption, false));
				this._instanceRoot = layout.Descendants(XName.Get("data", "http://www.w3.org/2002/xforms")).FirstOrDefault<XElement>();
				// A screen with DesignerRev 0 takes its revision from the instance's "rev"
				// attribute, so rev="120" sets it to 120. That revision later decides whether body
				// filters are read. A non-numeric value makes int.Parse throw, and the catch below
				// turns that into a null result.
				if(formdefn.BaseConfig.DesignerRev == 0 && this._instanceRoot.HasAttributes)
				{
					string rev = this._instanceRoot.AttributeValueOrEmpty("rev");
					if(rev.HasValue())
					{
						formdefn.BaseConfig.DesignerRev = int.Parse(rev);
					}
				}
				this._bodyRoot = layout.Descendants(XName.Get("body", "http://www.w3.org/1999/xhtml")).FirstOrDefault<XElement>();
				if(this.TimeExecution)
				{
					stopwatch.Stop();
					stopwatch = System.Diagnostics.Stopwatch.StartNew();
				}
				Dictionary<string, IDataSource> sources = new Dictionary<string, IDataSource>();
				List<Guid> dataSourceIds = formdefn.DataSourceIds;
				if(dataSourceIds != null)
				{
					// Keys of sources are data source ids as strings, which PopulateListItems
					// matches against slistid attributes.
					sources = TransferScheduler.CheckAndDownloadDataSources(dataSourceIds);
					this.PopulateListItems(sources, formdefn.BaseConfig.DesignerRev);
				}
				if(this.TimeExecution)
				{
					stopwatch.Stop();
					stopwatch = System.Diagnostics.Stopwatch.StartNew();
				}
				// The layout file is opened a second time, now as a stream for the XForm parser.
				using(FileStream fileStream = AppConfig.FileSystem.FileOpen(formdefn.LayoutJsvPath, System.IO.FileMode.Open))
				{
					formDef = XFormUtils.GetFormFromInputStream(fileStream, sources, false);
					fileStream.Close();
				}
			}
			catch(System.IO.FileNotFoundException ex)
			{
				AppConfig.Logger.Error(ex, null, false, "LoadForm");
				this.ErrorMessage = ex.Message;
				return null;
			}
			catch(XFormParseException ex)
			{
				AppConfig.Logger.Error(ex, null, false, "LoadForm");
				this.ErrorMessage = ex.Message;
				return null;
			}
			catch(Exception ex)
			{
				AppConfig.Logger.Error(ex, null, false, "LoadForm");
				this.ErrorMessage = ex.Message;
				return null;
			}
			if(this.TimeExecution)
			{
				stopwatch.Stop();
				stopwatch = System.Diagnostics.Stopwatch.StartNew();
			}
			// The context is rooted at the reference of the instance root.
			EvaluationContext evaluationContext = new EvaluationContext((
				((formDef != null)
				? formDef.Instance
				: null)
				?.GetRoot()
				?.GetRef())
				);

			// COUNTER holds the next counter for this screen key. PARAM1 defaults to empty; field
			// params then fill PARAM1, PARAM2 and so on, numbered from 1.
			evaluationContext.BuiltInValues["COUNTER"] = FormScreen.GetNextCounter(formdefn.ScreenKey).ToString();
			evaluationContext.BuiltInValues["PARAM1"] = string.Empty;
			if(fieldParams != null && fieldParams.Count > 0)
			{
				for(int paramIndex = 0; paramIndex < fieldParams.Count; paramIndex++)
				{
					evaluationContext.BuiltInValues["PARAM" + (paramIndex + 1)] = fieldParams[paramIndex].Val;
				}
			}
			Models.Task task = null;
			FormEntry formEntry = Models.FormEntry.Get(entryId);
			if(formEntry != null && formEntry.TaskId != Guid.Empty)
			{
				task = Models.Task.Get(formEntry.TaskId);
			}
			if(task != null)
			{
				evaluationContext.BuiltInValues["TASK-ADDITIONALINFO"] = task.AdditionalInfo;
				evaluationContext.BuiltInValues["TASK-COMPLETEAT"] = task.CompleteAtText;
				evaluationContext.BuiltInValues["TASK-COMPLETEATLAT"] = task.CompleteAtLat.ToString(SharedUtils.CurrentCulture);
				evaluationContext.BuiltInValues["TASK-COMPLETEATLON"] = task.CompleteAtLon.ToString(SharedUtils.CurrentCulture);
				evaluationContext.BuiltInValues["TASK-EXTERNALID"] = task.ExternalId;
				evaluationContext.BuiltInValues["TASK-ID"] = task.Id.ToString();
				// Booleans appear as "TRUE" or "FALSE". Local times keep only their first 19
				// characters, which is yyyy-MM-ddTHH:mm:ss, while the UTC variants keep the full
				// text.
				evaluationContext.BuiltInValues["TASK-ISOVERDUE"] = task.IsOverdue.ToString().ToUpper();
				evaluationContext.BuiltInValues["TASK-NAME"] = task.Name;
				evaluationContext.BuiltInValues["TASK-PERFORMWITHIN"] = task.PerformWithin.ToString();
				evaluationContext.BuiltInValues["TASK-COMPLETEBY"] = DateHelper.To8601DateTime(task.CompleteBy.ToLocalTime()).SubstringSafe(0, 19);
				evaluationContext.BuiltInValues["TASK-COMPLETEBYUTC"] = DateHelper.To8601DateTime(task.CompleteBy);
				evaluationContext.BuiltInValues["TASK-STARTTIME"] = DateHelper.To8601DateTime(task.StartTime.ToLocalTime()).SubstringSafe(0, 19);
				evaluationContext.BuiltInValues["TASK-STARTTIMEUTC"] = DateHelper.To8601DateTime(task.StartTime);
			}
			evaluationContext.BuiltInValues["FILEURLROOT"] = Models.FormEntry.GetFileUrl(entryId, string.Empty);
			// A step named "Approve" yields keys such as "step-approve-RESULT", because only the
			// prefix is lower-cased. STEP-COMPLETED and STEP-CURRENT come from the step with the
			// highest ServerTicks; on a tie the earlier step is kept, and steps with ServerTicks
			// of 0 or less never set them.
			if(stepResults != null && stepResults.Count > 0)
			{
				long latestTicks = 0L;
				foreach(FormStepResult formStepResult in stepResults)
				{
					string stepKey = ("STEP-" + formStepResult.StepName).ToLowerSafe();
					evaluationContext.BuiltInValues[stepKey + "-RESULT"] = formStepResult.Result;
					evaluationContext.BuiltInValues[stepKey + "-EMAIL"] = formStepResult.UserEmail;
					evaluationContext.BuiltInValues[stepKey + "-FIRST"] = formStepResult.UserFirstName;
					evaluationContext.BuiltInValues[stepKey + "-LAST"] = formStepResult.UserLastName;
					if(formStepResult.ServerTicks > latestTicks)
					{
						evaluationContext.BuiltInValues["STEP-COMPLETED"] = formStepResult.StepName ?? string.Empty;
						evaluationContext.BuiltInValues["STEP-CURRENT"] = formStepResult.NextStep ?? string.Empty;
						latestTicks = formStepResult.ServerTicks;
					}
				}
			}
			evaluationContext.BuiltInValues["SCREENVERSION"] = formdefn.VersionNo.ToString();
			evaluationContext.BuiltInValues["SCREENDATE"] = DateHelper.To8601DateTime(formdefn.LastUpdated);
			// FORMGUID is the 32-digit form without hyphens, and FORMGUIDFULL is the hyphenated
			// form.
			evaluationContext.BuiltInValues["FORMGUID"] = formdefn.Id.ToString("N");
			evaluationContext.BuiltInValues["FORMGUIDFULL"] = formdefn.Id.ToString();
			formDef.SetEvaluationContext(evaluationContext);
			formEntryController = new FormEntryController(new FormEntryModel(formDef, isReadOnlyMode));
			try
			{
				string instanceXml = null;
				// A saved instance file takes priority over field params. IsLoadingExistingEntry
				// is set only on this branch, and the finally block clears it.
				if(instanceXmlPath != null && AppConfig.FileSystem.FileExists(instanceXmlPath))
				{
					formDef.IsLoadingExistingEntry = true;
					instanceXml = AppConfig.FileSystem.FileReadText(instanceXmlPath, AppConfig.UseEncryption, false);
					// Text that does not start with "<" is read again as raw bytes and decoded by
					// StreamReader, which detects a byte-order mark.
					if(!instanceXml.StartsWith("<"))
					{
						byte[] buffer = AppConfig.FileSystem.FileReadBytes(instanceXmlPath, AppConfig.UseEncryption);
						MemoryStream stream = new System.IO.MemoryStream(buffer);
						StreamReader reader = new System.IO.StreamReader(stream);
						instanceXml = reader.ReadToEnd();
					}
					// With RememberAnswers on, files in the screen's remembered-files folder are
					// copied into the entry's data folder, skipping names that already exist
					// there.
					if(AppConfig.User.RememberAnswers)
					{
						FileSystemBase fileSystem = AppConfig.FileSystem;
						string[] rememberedFiles = fileSystem.DirectoryList(formdefn.RememberedFilesDirectoryPath, false);
						if(rememberedFiles != null)
						{
							foreach(string sourceFile in rememberedFiles)
							{
								string fileName = Path.GetFileName(sourceFile);
								string destinationFile = Path.Combine(Models.FormEntry.GetDataDirectory(entryId), fileName);
								if(!System.IO.File.Exists(destinationFile))
								{
									fileSystem.FileCopy(sourceFile, destinationFile);
								}
							}
						}
					}
				}
				else if(fieldParams != null && fieldParams.Count > 0)
				{
					// For a new entry with params, the instance is built from _instanceRoot plus
					// those params.
					instanceXml = XFormUtils.LoadInstanceWithFieldParams(this._instanceRoot, fieldParams).ToString();
				}
				// Initialize gets true as its second argument only for a blank entry; its third
				// argument is true whenever fieldParams is non-null.
				if(instanceXml != null)
				{
					this.ImportData(instanceXml, formEntryController);
					formDef.Initialize(worker, false, fieldParams != null);
				}
				else
				{
					formDef.Initialize(worker, true, false);
				}
			}
			catch(Exception ex)
			{
				AppConfig.Logger.Error(ex, null, false, "LoadForm");
				this.ErrorMessage = ex.Message;
				return null;
			}
			finally
			{
				formDef.IsLoadingExistingEntry = false;
			}
			if(this.TimeExecution)
			{
				stopwatch.Stop();
				stopwatch = System.Diagnostics.Stopwatch.StartNew();
			}
			if(this.TimeExecution)
			{
				stopwatch.Stop();
			}
			return new FormController(formEntryController);
		}
		/// <summary>
		/// Returns false and leaves the form unchanged when the imported root name differs from the
		/// form's root name or has nonzero multiplicity. Otherwise it populates a deep copy of the
		/// form's root and then swaps that copy in, so the live instance is replaced in a single
		/// step.
		/// </summary>
		public virtual bool ImportData(string instanceXml, FormEntryController fec)
		{
			// convert to a treeElement
			TreeElement imported = XFormParser.RestoreDataModel(instanceXml, null).GetRoot();
			TreeElement root = fec.Model.Form.Instance.GetRoot().DeepCopy(true);

			// check to see if the data is compatible with the data model for this form
			if(!imported.Name.Equals(root.Name) || imported.Multiplicity != 0)
			{
				return false;
			}

			TreeReference.RootRef().Add(root.Name, -1);

			// populate the data model
			FormDef mf = fec.Model.Form;
			root.Populate(imported, mf, true);

			// set the populated data to be the form's stored instance
			fec.Model.Form.Instance.SetRoot(root);

			// When the model has languages, the current language is applied again through
			// LocaleChanged after the root swap.
			if(fec.Model.Languages != null)
			{
				mf.LocaleChanged(fec.Model.Language, mf.GetLocalizer());
			}
			return true;
		}
		/// <summary>
		/// For each data source, collects the column indexes the form needs and loads only those
		/// choices. The columns come from the source's default display columns, column 1, elements
		/// under the field's parent named &lt;field&gt;zz&lt;n&gt;, the field's displayColumn,
		/// valueColumn and sortColumn attributes, and, for designer revision 99 or lower, the
		/// filter headers found in the body. Example: field "city" with a sibling "cityzz3" and
		/// displayColumn="2" adds columns 3 and 2.
		/// </summary>
		private void PopulateListItems(Dictionary<string, IDataSource> sources, int designerRev)
		{
			JsonSerializer<List<RowFormula>> jsonSerializer = new JsonSerializer<List<RowFormula>>();
			IEnumerator<string> enumerator = sources.Keys.GetEnumerator();
			while(enumerator.MoveNext())
			{
				string dsid = enumerator.Current;
				DataSource dataSource = sources[dsid] as DataSource;
				List<int> list = dataSource.GetDefaultDisplayColumns();
				list.AddIfNotExists(1);
				foreach(XElement listField in from x in this._instanceRoot.Descendants()
											  where x.Attribute("slistid") != null && x.Attribute("slistid").Value == dsid
											  select x)
				{
					// parse the display settings match columns belonging this list in the instance xml
					string colFieldPrefix = listField.Name.LocalName + "zz";

					// load columns from screen
					foreach(XElement columnElement in
							from x in listField.Parent.Descendants()
							where x.Name.LocalName.StartsWith(colFieldPrefix)
							select x)
					{
						int item;
						// The suffix after the prefix must parse as an integer, so an element such
						// as "cityzzlabel" adds nothing.
						if(int.TryParse(columnElement.Name.LocalName.Replace(colFieldPrefix, string.Empty), out item))
						{
							if(!list.Contains(item))
							{
								list.Add(item);
							}
						}
					}

					// load columns from meta
					foreach(XAttribute xAttribute in listField.Attributes())
					{
						if(xAttribute.Name.LocalName.In(new string[] { "displayColumn", "valueColumn", "sortColumn" }))
						{
							// A non-numeric value makes int.Parse throw; negative indexes are
							// skipped.
							int columnIndex = int.Parse(xAttribute.Value);
							if(!list.Contains(columnIndex) && columnIndex >= 0)
							{
								list.Add(columnIndex);
							}
						}
					}
					if(designerRev <= 99)
					{
						foreach(XElement filterElement in from x in this._bodyRoot.Descendants()
											   where x.Attribute("ref") != null && x.Attribute("ref").Value != null && x.Attribute("ref").Value.EndsWith("/" + listField.Name.LocalName) && x.Attribute("filters") != null && x.Attribute("filters").Value != null
											   select x)
						{
							// Filters are written with single quotes, which are turned into double
							// quotes so the text parses as a JSON list of RowFormula. The Header
							// column of each formula is then added.
							string filtersJson = filterElement.Attribute("filters").Value.Replace('\'', '"');
							foreach(RowFormula rowFormula in jsonSerializer.DeserializeFromString(filtersJson))
							{
								int header = rowFormula.Header;
								if(!list.Contains(header))
								{
									list.Add(header);
								}
							}
						}
					}
				}
				// The same list is also kept as LoadedColumnIndexes, recording which columns were
				// loaded.
				dataSource.LoadChoices(list);
				dataSource.LoadedColumnIndexes = list;
			}
		}
	}
}
