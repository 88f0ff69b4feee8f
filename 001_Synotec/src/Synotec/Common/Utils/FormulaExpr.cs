/*
 * Turns a formula template into an XPath expression with named variables once, then evaluates it
 * repeatedly against one evaluation context. InitFormulaAndVars rewrites {{this[n]}} or
 * {{target[n]}} row references, and data names that match a header, into $thisN or $targetN
 * variables. It rewrites every other data name into $name, recording both kinds in FormulaRowVars
 * and FormulaFieldVars. Prepare copies the field variables into EvalContext, and IsTrue or Result
 * then evaluate the rewritten text, first binding the this variable when a value is given. Row
 * variables are only named here; nothing in this class sets their values.
 */
using System;
using System.Collections.Generic;
using Synotec.Mobile;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;

namespace Synotec.Common.Utils
{
	public class FormulaExpr
	{
		#region Members
		
		public string Formula { get; set; }

		public Dictionary<int, string> FormulaRowVars { get; set; }
		public Dictionary<string, object> FormulaFieldVars { get; set; }
		/// <summary>
		/// The formula with every placeholder rewritten as a $variable; IsTrue and Result evaluate
		/// this text, so it stays null until InitFormulaAndVars runs.
		/// </summary>
		protected string _preppedExpression;
		protected bool _containsThisVar;

		private EvaluationContext _evalContext;
		protected FormInstance _formInstance;

		#endregion

		#region Properties

		/// <summary>
		/// Created lazily on first access, so a context given to SetEvalContext before then is used
		/// instead.
		/// </summary>
		public EvaluationContext EvalContext
		{
			get
			{
				if (_evalContext == null)
					_evalContext = new EvaluationContext(true);
				return _evalContext;
			}
		}

		/// <summary>
		/// Call before Prepare: the variables Prepare sets go into whichever context is current at
		/// that moment.
		/// </summary>
		public void SetEvalContext(EvaluationContext ec)
		{
			_evalContext = ec;
		}

		public void SetFormInstance(FormInstance instance)
		{
			_formInstance = instance;
		}
		#endregion
		

		#region Public Methods

		/// <summary>
		/// This method must be called before any evaluations occur and should only be called once
		/// All field names and row variables are extracted from the formula and placeholders are assigned
		/// </summary>
		public void InitFormulaAndVars(FormulaPlaceholderType forType, List<HeaderConfig> headers = null)
		{
			var regex = FormulaUtils.GetRegexForPlaceholderType(forType);

			FormulaRowVars = new Dictionary<int, string>();
			// Example with forType This: {{this[2]}} becomes $this2 if ParseIndex reads the index
			// as 2, and a second {{this[2]}} reuses the same entry; an index it reports as
			// negative removes the placeholder.
			_preppedExpression = regex.Replace(Formula, match =>
			{
				var colIdx = SharedUtils.ParseIndex(match.Groups[1].Value);
				if (colIdx < 0) return string.Empty;

				if (!FormulaRowVars.ContainsKey(colIdx))
				{
					var prefix = forType == FormulaPlaceholderType.Target ? FormulaUtils.TARGET : FormulaUtils.THIS;
					FormulaRowVars.Add(colIdx, prefix + colIdx);
				}

				return "$" + FormulaRowVars[colIdx];
			});

			FormulaFieldVars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			//replace data names with variables
			_preppedExpression = FormulaUtils.DataNameRegex.Replace(_preppedExpression, match =>
			{
				//ignore row variables
				if (FormulaUtils.RegexThis.IsMatch(match.Value) || FormulaUtils.RegexTarget.IsMatch(match.Value))
					return match.Value;

				var dataname = FormulaUtils.EnsureDataName(match.Groups[1].Value);
				// A purely numeric name keeps its original placeholder text instead of becoming a
				// variable.
				if (int.TryParse(dataname, out var idx))
					return match.Value;
				
				var colIdx = -1;
				if (headers != null)
				{
					// A name matching a header, ignoring case, counts as a column reference: with
					// headers [Id, Qty] and forType This, {{Qty}} becomes $this1.
					colIdx = headers.FindIndex(h => SharedUtils.FastEqualsIgnoreCase(h.Name, dataname));
				}

				if (colIdx >= 0)
				{
					if (!FormulaRowVars.ContainsKey(colIdx))
					{
						var prefix = forType == FormulaPlaceholderType.Target ? FormulaUtils.TARGET : FormulaUtils.THIS;
						FormulaRowVars.Add(colIdx, prefix + colIdx);
					}

					return "$" + FormulaRowVars[colIdx];
				}

				// Other names become context variables whose value starts as an empty string;
				// callers can fill FormulaFieldVars before Prepare copies it.
				if (!FormulaFieldVars.ContainsKey(dataname))
					FormulaFieldVars.Add(dataname, string.Empty);
				
				return "$" + dataname;

			});

			// A {{this}} placeholder becomes the field variable "this", which IsTrue and Result
			// overwrite with the value they receive.
			_containsThisVar = FormulaFieldVars.ContainsKey("this");
		}

		public virtual void Prepare()
		{
			if (FormulaFieldVars == null)
				return;
			foreach (var field in FormulaFieldVars)
				EvalContext.SetVariable(field.Key, field.Value);
		}

		public bool IsTrue(object thisValue = null)
		{
			// A null thisValue keeps the last value bound, initially the empty string Prepare
			// sets.
			if (_containsThisVar && thisValue != null)
				EvalContext.SetVariable("this", thisValue);

			// Errors propagate because failSilent is false; the parse is cached by expression
			// text, so repeated calls reuse one parsed tree.
			return EvalContext.EvalExpressionBool(_preppedExpression, false, _formInstance);
		}

		public string Result(object thisValue = null)
		{
			if (_containsThisVar && thisValue != null)
				EvalContext.SetVariable("this", thisValue);

			return EvalContext.EvalExpression(_preppedExpression, false, false, _formInstance);
		}

		#endregion
	}
}
