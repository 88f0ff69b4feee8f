/*
 * Builds a select-question choice list from formula columns rather than stored rows. Each column's
 * XPath expression is evaluated against the form instance, and its result is split into row
 * values. Row i of every column becomes SelectChoice i. The question flagged as the formula data
 * source (the owner) holds those choices, and other registered questions (targets) copy or share
 * them. Setup must run in order: construct, then AddColumn and RegisterQuestion, then Initialize.
 * After that, a column result change raises Filter on the owner element, which schedules OnRefresh
 * through the worker. OnRefresh rebuilds the choices, bumps ChoicesVersion and alerts the targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Model.Xform;
using NRosa.Xform.Util;
using NRosa.Xpath;
using NRosa.Xpath.Expr;
using NRosa.Xpath.Parser;

namespace Synotec.Common
{
	public class FormulaDataSource : IDataSource, IFormElementStateListener
	{
		/// <summary>
		/// Ids of formula data sources are this prefix followed by a 12-digit zero-padded integer,
		/// for example 42 becomes 10000000-0000-0000-0000-000000000042.
		/// </summary>
		private const string ID_PREAMBLE = "10000000-0000-0000-0000-";
		/// <summary>
		/// Delay handed to the worker's scheduler together with OnRefresh.
		/// </summary>
		private const int REFRESH_DELAY_MS = 100;

		private FormDef _formDef;
		private IScheduler _refreshScheduler;
		/// <summary>
		/// The registered question flagged IsFormulaDataSource; Initialize throws without one, and
		/// its Choices hold the computed rows.
		/// </summary>
		private QuestionDef _owner;
		private TreeElement _ownerTreeElement;

		/// <summary>
		/// Every other question registered here; Initialize gives each a copy of, or the same list
		/// as, its data source's choices.
		/// </summary>
		private List<QuestionDef> _targets;
		private List<FormulaColumnDefinition> _columnDefinitions;
		private List<HeaderConfig> _headers;

		/// <summary>
		/// A formula data source of the form; the parser registers its questions and columns.
		/// </summary>
		public FormulaDataSource(FormDef formDef, Guid id)
		{
			_formDef = formDef;
			Id = id;
			_targets = new List<QuestionDef>();
			_columnDefinitions = new List<FormulaColumnDefinition>();
			_headers = new List<HeaderConfig>();
		}

		public Guid Id { get; set; }
		/// <summary>
		/// Forwards to the owner, so reading it before an owner is registered throws
		/// NullReferenceException.
		/// </summary>
		public List<SelectChoice> Choices { get { return _owner.Choices; } }
		public List<RowSortOrder> SortOrder { get; private set; }
		public List<int> LoadedColumnIndexes { get; set; }

		/// <summary>
		/// Delegates to RowDataExtensions.FilterAndDistinct with this source's column headers; the
		/// final argument is true only when valueColumn is 0.
		/// </summary>
		public List<SelectChoice> FilterChoices(List<RowFormula> filters, List<string> alwaysShowValues, int valueColumn, HashSet<string> previousAnswersToFilter)
		{
			return RowDataExtensions.FilterAndDistinct<NRosa.Core.Model.SelectChoice>(Choices, filters, _headers, alwaysShowValues,
				valueColumn, previousAnswersToFilter, null, valueColumn == 0);
		}

		public string GetTextForDisplayAt(RowData item, RowDisplayPosition displayAt)
		{
			// Only the title position gets text; every other position gets an empty string.
			if (displayAt != RowDisplayPosition.Title)
				return string.Empty;

			return item.CellString(item.DisplayColumn);
		}

		public List<HeaderConfig> GetHeaderConfigs()
		{
			return _headers;
		}

		public string ExternalId
		{
			// Owner element's name once Initialize has resolved it, empty before; assignments are
			// discarded.
			get { return _ownerTreeElement?.Name ?? string.Empty; }
			set { }
		}

		public int ChoicesVersion { get; private set; }

		public void Initialize(IWorker worker)
		{
			// Initialize needs RegisterQuestion to have seen the owner first.
			if (_owner == null)
				throw new InvalidOperationException("Formula data source with no owner defined");

			_ownerTreeElement = _formDef.Instance.GetElementForRef(_owner.Bind.TreeRef);
			// Registering as observer is what routes owner-element changes to
			// FormElementStateChanged below.
			_ownerTreeElement.RegisterStateObserver(this);

			// initialize column definitions
			LoadedColumnIndexes = Enumerable.Range(0, _columnDefinitions.Count).ToList();
			foreach (var col in _columnDefinitions)
			{
				_headers.Add(col.ToHeaderConfig());
				// The column is evaluated once here against the owner's bind, which seeds its row
				// values before the first choice list is built.
				col.InitializeAndAddTriggerable(_formDef, _owner.Bind);
			}

			// Must follow the loop, because building choices reads each column's triggerable and
			// the headers the loop just added.
			_owner.Choices = GetChoicesFromColumnResults();
			ChoicesVersion = 0;

			foreach (var qDef in _targets)
			{
				// A target reading a value column other than 0, or not using the data source
				// display column, gets re-indexed copies; otherwise it shares the same list
				// instance.
				if (qDef.ValueColumn != 0 || !qDef.UseDSDisplayCol)
					qDef.Choices = SelectChoice.CopyListWithNewIndices(qDef.DataSource.Choices, qDef.ValueColumn, qDef.DisplayColumn, qDef.UseDSDisplayCol);
				else
					qDef.Choices = qDef.DataSource.Choices;
			}

			// With a null worker there is no scheduler, so later state changes never refresh the
			// choices.
			_refreshScheduler = worker?.GetScheduler(OnRefresh, REFRESH_DELAY_MS);
		}

		public void RegisterQuestion(QuestionDef qDef)
		{
			// The question's data source must already carry this Id, so the Id test in the next
			// condition always holds here.
			if (qDef.DataSource == null || qDef.DataSource.Id != Id)
				throw new InvalidOperationException("Attempting to register question on wrong data source");

			// A later flagged question replaces an earlier owner; every unflagged one becomes a
			// target.
			if (qDef.IsFormulaDataSource && qDef.DataSource.Id == Id)
				_owner = qDef;
			else
				_targets.Add(qDef);
		}

		/// <summary>
		/// Columns take their index from call order and must be added before Initialize, which
		/// builds headers and triggerables from this list.
		/// </summary>
		public void AddColumn(string name, string formula)
		{
			_columnDefinitions.Add(new FormulaColumnDefinition()
			{
				Name = name,
				Expression = formula
			});
		}

		private List<SelectChoice> GetChoicesFromColumnResults()
		{
			// get the choices from the columns
			List<string[]> columnValues = _columnDefinitions.Select(c => c.GetRowValues()).ToList();

			// create the length of choices for the question (and its target master/children) to be the longest of the result set arrays
			int length = columnValues.Max(c => c.Length);
			List<SelectChoice> result = new List<SelectChoice>(length);

			// for each result, build a SelectChoice where the index is the result index, and the data is the value of each calculating
			// column (in order of appearance in the formula data source's definition)
			for (int i = 0; i < length; i++)
			{
				SelectChoice choice = new SelectChoice
				{
					Index = i,
					Data = Enumerable.Range(0, _columnDefinitions.Count).Select(i => string.Empty).ToList()
				};
				for (int j = 0; j < _columnDefinitions.Count; j++)
				{
					if (i < columnValues[j].Length)
						choice.Data[j] = columnValues[j][i];
				}
				result.Add(choice);
			}

			// filter results, if any row filters are defined
			if (_formDef.InitializeDataSourceFilters(_ownerTreeElement, _owner.DataSourceFilters, this))
				result = result.FilterAndDistinct(_owner.DataSourceFilters, _headers, null, 0, null, null, false);

			return result;
		}

		/// <summary>
		/// Runs from the scheduler; the version increment lets readers see the list was replaced.
		/// </summary>
		private void OnRefresh()
		{
			_owner.Choices = GetChoicesFromColumnResults();
			ChoicesVersion++;

			_formDef.TriggerTriggerables(_owner.Bind.TreeRef);

			foreach (var target in _targets)
			{
				// A target bind can expand to several instances, for example repeated groups, and
				// each is alerted.
				List<TreeReference> refs = _formDef.Instance.ExpandReference(target.Bind.TreeRef);
				bool tableProperties = target.AppearanceAttr == "table";
				foreach (TreeReference r in refs)
				{
					// Table-appearance targets are told to reload fully; others only to refresh
					// their choices.
					_formDef.Instance.ResolveReference(r).AlertStateObservers(tableProperties ? FormElementStateChange.Reload : FormElementStateChange.Choices);
				}
			}
		}

		void IFormElementStateListener.FormElementStateChanged(TreeElement question, FormElementStateChange changeFlag)
		{
			// need to evaluate choice list again when this question changes
			if (_ownerTreeElement == question)
			{
				// The owner only refreshes on Filter, which ColumnTriggerable.Apply raises when a
				// column result changes.
				if (changeFlag == FormElementStateChange.Filter)
					_refreshScheduler?.Schedule();
			}
			// or when anything at all in the form changes
			else if (changeFlag == FormElementStateChange.Any)
				_refreshScheduler?.Schedule();
		}

		public static bool IsFormulaDataSourceId(Guid dsId)
		{
			// The prefix is only digits and hyphens, so letter case in the GUID text cannot affect
			// the match.
			return dsId.ToString().StartsWith(ID_PREAMBLE);
		}

		public static bool IsFormulaDataSourceId(string slistid)
		{
			// Besides the prefix, the whole string must parse as a GUID.
			return slistid.HasValue() && slistid.StartsWith(ID_PREAMBLE) && Guid.TryParse(slistid, out _);
		}

		public static Guid ToFormulaDataSourceId(int intId)
		{
			if (intId < 0)
				throw new ArgumentException("FormulaDataSource id cannot be negative", nameof(intId));
			if (intId.ToString().Length > 12)
				throw new ArgumentException("FormulaDataSource id cannot be longer than 12 characters", nameof(intId));

			// Padding to 12 digits fills the GUID's last group, for example 7 becomes
			// 000000000007.
			return Guid.Parse(ID_PREAMBLE + intId.ToString().PadLeft(12, '0'));
		}

		void IFormElementStateListener.FormElementStateChanged(FormElementBase question, FormElementStateChange changeFlag) { }

		class FormulaColumnDefinition
		{
			public string Name { get; set; }
			public string Expression { get; set; }

			/// <summary>
			/// Without a triggerable, as when the expression is empty, the column yields no rows.
			/// </summary>
			public string[] GetRowValues() => Triggerable?.RowValues ?? new string[0];

			public ColumnTriggerable Triggerable { get; private set; }

			public void InitializeAndAddTriggerable(FormDef formDef, XPathReference contextRef)
			{
				try
				{
					// An empty expression leaves the column without a triggerable.
					if (!Expression.HasValue())
						return;

					XPathConditional expr = new XPathConditional(Expression);
					object initialResult = expr.EvalRaw(formDef.Instance, new EvaluationContext(formDef.exprEvalContext, contextRef.TreeRef));

					Triggerable = formDef.AddTriggerable(new ColumnTriggerable(expr, contextRef.TreeRef, initialResult)) as ColumnTriggerable;
				}
				catch (XPathSyntaxException)
				{
					// Only XPath syntax errors are converted, into a form engine exception naming
					// the bind and expression; other exceptions propagate.
					throw XFormUtils.GetCleanFormEngineException(contextRef, Expression, true);
				}
			}

			public HeaderConfig ToHeaderConfig()
			{
				return new HeaderConfig
				{
					Name = Name,
					DataType = ItemDataType.String,
					DisplayAt = RowDisplayPosition.Title
				};
			}

			/// <summary>
			/// Registered with the form so that Apply runs whenever the column expression is
			/// re-evaluated; it keeps the latest result split into row values.
			/// </summary>
			public class ColumnTriggerable : NRosa.Core.Model.Condition.Triggerable
			{
				public string[] RowValues { get; private set; } = new string[0];
				private string _currentResult = string.Empty;

				public ColumnTriggerable(XPathConditional expr, TreeReference dsFieldRef, object initialResult) : base(expr, dsFieldRef)
				{
					SetResult(initialResult);
					AddTarget(dsFieldRef);
				}

				protected internal override void Apply(TreeReference refvar, object result, FormInstance instance, FormDef f)
				{
					// Observers are alerted only when the result actually changed.
					if (SetResult(result))
						instance.ResolveReference(refvar).AlertStateObservers(FormElementStateChange.Filter);
				}

				/// <summary>
				/// Returns whether the stored values changed, and splits the result on the answer
				/// serializer's delimiter, one element per row.
				/// </summary>
				public bool SetResult(object result)
				{
					string resultStr = XPathFuncExpr.ToString(result, true);

					if (_currentResult == resultStr)
						return false;

					var resultValues = resultStr.Length == 0 ? new string[0] : resultStr.Split(XFormAnswerDataSerializer.Delimiter, StringSplitOptions.None);
					// An empty result while rows are already empty counts as no change.
					if (resultValues.Length == 0 && RowValues.Length == 0)
						return false;

					RowValues = resultValues;
					_currentResult = resultStr;
					return true;
				}

				public override bool CanCascade()
				{
					return false;
				}

				protected internal override object Eval(FormInstance instance, EvaluationContext ec)
				{
					return this.expr.EvalRaw(instance, ec);
				}

				public override int GetHashCode() { return base.GetHashCode(); }

				/// <summary>
				/// Equality needs both context refs non-null and equal, on top of base equality.
				/// </summary>
				public override bool Equals(object o)
				{
					return o is ColumnTriggerable ct && this.contextRef != null && ct.contextRef != null && this.contextRef.Equals(ct.contextRef) && base.Equals(o);
				}
			}
		}

		#region IDataSource implementation

		/// <summary>
		/// The IDataSource members here are inert; headers pushed through SetHeaderConfigs are
		/// discarded because they come from the columns.
		/// </summary>
		string IDataSource.GetDateFormat()
		{
			return null;
		}

		string IDataSource.Name { get; set; }
		DateTime IDataSource.LastUpdated { get; set; }
		void IDataSource.SetHeaderConfigs(List<HeaderConfig> headers) { }
		InteractionType IDataSource.Interaction { get; set; }
		string IDataSource.InteractTarget { get; set; }
		int IDataSource.InteractColumn { get; set; }

		ScreenDesignInteraction IDataSource.GetInteractionForRow(RowData item)
		{
			return null;
		}

		#endregion
	}
}
