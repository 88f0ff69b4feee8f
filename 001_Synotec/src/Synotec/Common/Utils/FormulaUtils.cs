/*
 * Evaluates the formula and template syntax used for forms and data rows. It handles {{name}}
 * data-name placeholders, {{(expr)}} or {(expr)} eval blocks, {{this[n]}} and {{target[n]}} column
 * references, and DS aggregate calls. Expressions become XPath by swapping {{ for $, are parsed
 * once per distinct text into a shared cache, and are evaluated against an EvaluationContext and
 * an optional FormInstance. EvalText drives templates: it evaluates eval blocks first, with quoted
 * values in place of their data names, then replaces the remaining placeholders with form display
 * text or row cell values. Other helpers list the columns, names, node sets and DS arguments an
 * expression uses, and map indexed names such as Qty[3] to internal names such as Qtyzz3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Synotec.Mobile;
using NRosa.Core.Model;
using NRosa.Core.Model.Instance;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Xform.Util;
using NRosa.Xpath;
using NRosa.Xpath.Expr;
using ServiceStack;

namespace Synotec.Common.Utils
{
	public static class FormulaUtils
	{
		public const string OPENTAG = "{{";
		public const string CLOSETAG = "}}";
		public const string EVALSTART = "{{(";
		public const string EVALEND = ")}}";
		public const string EVALSTARTSINGLE = "{(";
		public const string EVALENDSINGLE = ")}";

		public const string QUOTEFMT = "'{0}'";
		public const string DOUBLEQUOTEFMT = "\"{0}\"";
		public const string DTIMEFMT = "DATE('{0}')";

		public const string THIS = "this";
		public const string TARGET = "target";
		public const string PARAM = "param";

		public static readonly Regex GreedyDataNameRegex = new Regex(@"{{(.*)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		public static readonly Regex PlaceholderRegex = new Regex(@"{{\((.*)\)}}|{{(.*)}}|{\((.*)\)}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// Lazy, so {{a}} and {{b}} on one line are two matches; content starting with '!' is not a
		/// data name, nor is content with EMBEDPDF right after its first character.
		/// </summary>
		public static readonly Regex DataNameRegex = new Regex(@"{{([^!](?!\s*EMBEDPDF).*?)}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// Group 1 holds the body of {{(...)}} and group 2 the body of {(...)}, so callers fall
		/// back to group 2 when group 1 is empty; blocks mentioning EMBEDPDF are skipped.
		/// </summary>
		public static readonly Regex EvalRegex = new Regex(@"{{\(((?!.*EMBEDPDF).*?)\)}}|{\((?!.*EMBEDPDF)(.*?)\)}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		public static readonly Regex EscapeTemplateSyntaxRegex = new Regex(@"\{\*\{|\}\*\}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		public static readonly Regex EmbedPdfRegex = new Regex(@"{{\(.*(EMBEDPDF).*\)}}|{\(.*(EMBEDPDF).*\)}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		public static readonly Regex ContextDataNameRegex = new Regex(@"{{\s*(?<Context>.+)\.\s*(?<DataName>\S+)\s*}}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		
		public static Regex DigitPrefixRegex = new Regex(@"^(\d+)\|", RegexOptions.Compiled);
		public static Regex ColIndexRegex = new Regex(@"\[([a-zA-Z_0-9]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// The lookbehind leaves this[n] and target[n] untouched, so only indexed data names such
		/// as Qty[3] are rewritten into the internal suffix form.
		/// </summary>
		public static Regex DataNameColIndexRegex = new Regex($@"(?<!{THIS}|{TARGET})\[([a-zA-Z_0-9]+)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Group 1 is the raw text between the brackets, which callers hand to
		/// SharedUtils.ParseIndex.
		/// </summary>
		public static Regex RegexThis = new Regex($@"{OPENTAG}{THIS}\[(.*?)\]{CLOSETAG}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		public static Regex RegexTarget = new Regex($@"{OPENTAG}{TARGET}\[(.*?)\]{CLOSETAG}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		public static Regex RegexThisDollar = new Regex($@"\${THIS}\[(.*?)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		public static readonly List<string> InnerArgFuncNames = new List<string> { "DSCOUNT", "DSSUM", "DSMAX", "DSMIN", "DSAVG", "DSFIRST", "DSLAST" };
		/// <summary>
		/// Group 2 captures the single-quoted first argument of a DS call, e.g. orders in
		/// DSSUM('orders', ...).
		/// </summary>
		internal static readonly Regex InnerArgFuncNameRegex = new Regex(@"(DSSUM|DSCOUNT|DSMAX|DSMIN|DSAVG|DSFIRST|DSLAST)[\s]*\([\s]*\'(.+?)\'", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		/// <summary>
		/// Captures a whole DS call, from its name through the quoted argument up to the next
		/// closing parenthesis.
		/// </summary>
		internal static readonly Regex DSFuncFormulaRegex = new Regex(@"((?:DSSUM|DSCOUNT|DSMAX|DSMIN|DSAVG|DSFIRST|DSLAST)\s*\(\s*\'.+?\'.*?\))", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
		internal static readonly Regex InternalSuffixRegex = new Regex($@"{INTERNALSUFFIX}([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		internal static readonly Regex RegexThisReplaced = new Regex($@"{THIS}{INTERNALSUFFIX}([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		/// <summary>
		/// Matches absolute paths under /data; any character other than letters, digits, '/' and
		/// '_', such as '[' or a space, ends the path.
		/// </summary>
		internal static readonly Regex XPathNodeSetRegex = new Regex(@"\/data\/[a-zA-Z0-9\/_]+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
		
		/// <summary>
		/// Keyed by the raw expression text, before tag and quote substitution, and shared by every
		/// context; only the parsed tree is stored, so values are read from the context on each
		/// evaluation.
		/// </summary>
		private static Dictionary<string, XPathExpression> _cachedExpressions = new Dictionary<string, XPathExpression>();
		internal const string INTERNALSUFFIX = "zz";

		public static string EvalExpression(this EvaluationContext context, string expr, bool decodeUnicode = true, bool noCache = false, FormInstance model = null)
		{
			if (string.IsNullOrWhiteSpace(expr))
				return string.Empty;
			
			XPathExpression xpath = null;
			
			// noCache skips both the lookup and the store, so a one-off expression is parsed fresh
			// and never kept.
			if (!noCache && _cachedExpressions.ContainsKey(expr))
				xpath = _cachedExpressions[expr];
			else
			{
				try
				{
					//extract the actual expression if it's wrapped in tags
					var formula = expr.Replace(OPENTAG, "$").Replace(CLOSETAG, string.Empty).Replace("‘", "'").Replace("’", "'");

					xpath = XPathParseTool.ParseXPath(formula);
					if (!noCache)
						_cachedExpressions.Add(expr, xpath);
				}
				catch
				{
					// Any parse failure becomes an XPathException naming the expression, and
					// nothing is cached for it.
					throw new XPathException("Invalid or poorly formed formula: " + expr);
				}
			}
			try
			{
				var str = XPathFuncExpr.ToString(xpath.Eval(model, context), true);
				if (decodeUnicode)
					str = str.DecodeUnicodeSequences();
				return str;
			}
			catch (Exception ex)
			{
				// Evaluation errors are rethrown with the expression text, plus an
				// XPathException's own message on a new line.
				var msg = $"Formula failed: {expr}";
				var xEx = ex as XPathException;
				if (xEx != null)
					msg += $" \n{xEx.Message}";
				throw new XPathException(msg);
			}
			
		}

		public static bool EvalExpressionBool(this EvaluationContext context, string expr, bool failSilent = false, FormInstance model = null)
		{
			try
			{
				// Only text that bool.TryParse reads as true, such as "true" or "True", gives
				// true; "1", empty text or anything else gives false. Unicode decoding is off for
				// this text.
				return bool.TryParse(context.EvalExpression(expr, false, false, model), out var result) && result;
			}
			catch (Exception ex)
			{
				// With failSilent, parse and evaluation errors are logged and reported as false
				// instead of propagating.
				if (!failSilent)
					throw;
				AppConfig.Logger.Error(nameof(EvalExpressionBool), ex);
				return false;
			}
		}

		public static string EvalExpression(this FormDef form, string expr, TreeReference treeRef, bool decodeUnicode = true, bool noCache = false)
		{
			// A context built from the form's evaluation context and anchored at treeRef,
			// evaluated against the form's instance.
			var context = new EvaluationContext(form.exprEvalContext, treeRef);
			return context.EvalExpression(expr, decodeUnicode, noCache, form.Instance);
		}
		
		public static bool EvalExpressionBool(this FormDef form, string expr, TreeReference treeRef, bool failSilent = false)
		{
			var context = new EvaluationContext(form.exprEvalContext, treeRef);
			return context.EvalExpressionBool(expr, failSilent, form.Instance);
		}

		public static string EvalText(this FormDef form, string text, TreeReference treeRef, FormIndex formIndex = null, bool decodeUnicode = false)
		{
			var ec = new EvaluationContext(form.exprEvalContext, treeRef);
			return ec.EvalText(text, null, null, decodeUnicode, form, formIndex);
		}

		/// <summary>
		/// Note this will also pass the DataName text through formula parsing 'DataName' and also replaces any '{{formula}}' 
		/// </summary>
		public static string EvalText(this EvaluationContext ec, string text, RowData row = null, List<HeaderConfig> headers = null, bool decodeUnicode = false, FormDef formDef = null, FormIndex formIndex = null)
		{
			// Every eval placeholder is computed here: ContainsInnerArgFuncNames is true for any
			// text, so a formula without a DS function is evaluated too.
			text = EvalRegex.Replace(text, match =>
			{
				var val = match.Groups[1].Value;
				if (string.IsNullOrEmpty(val))
					val = match.Groups[2].Value;

				var subexpr = val;

				//if the expression contains any inner function names, we need to replace them
				if (ContainsInnerArgFuncNames(subexpr))
				{
					// Each DS call is evaluated on its own first and its text result spliced into
					// the block, e.g. DSSUM('orders', ...) replaced by 42, before the whole block
					// is evaluated.
					subexpr = DSFuncFormulaRegex.Replace(subexpr, matches =>
					{
						if (!matches.Groups[1].Value.HasValue()) return string.Empty;
						return EvalExpression(ec, matches.Groups[1].Value, decodeUnicode);
					});

					// Remaining placeholders in the block become literals quoted by type, taken
					// from the row when row and headers are given, otherwise from the form's
					// answers.
					if (row != null && headers.HasValues())
						subexpr = ReplaceWithRowValues(subexpr, row, headers, FormulaPlaceholderType.This, true);
					else
						subexpr = ReplaceDataNames(formDef, subexpr, formIndex, true);

					var result = EvalExpression(ec, subexpr, decodeUnicode);
					return result;
				}

				return subexpr;

			});

			// Outside eval blocks, placeholders become plain display text rather than quoted
			// literals.
			if (row == null || !headers.HasValues())
			{
				text = ReplaceDataNames(formDef, text, formIndex);
				return text;
			}
				
			return ReplaceWithRowValues(text, row, headers, FormulaPlaceholderType.This, false);
		}

		public static bool ContainsInnerArgFuncNames(string val)
		{
			return InnerArgFuncNames.Where(val.Contains) != null;
		}

		public static string GetReplacementForEval(string val, ItemDataType type = ItemDataType.String)
		{
			// Examples: 5 as Number stays 5; a DateTime value v becomes DATE('v'); it's becomes
			// "it's" in double quotes; abc becomes 'abc'; null or empty text becomes ''.
			if (type == ItemDataType.Number)
				return val;
			if (type == ItemDataType.DateTime)
				return string.Format(DTIMEFMT, val);
			if (val.HasValue() && val.Contains("'"))
				return string.Format(DOUBLEQUOTEFMT, val);
			return string.Format(QUOTEFMT, val);
		}


		#region Extract Row Bindings from Placeholder

		/// <summary>
		/// Gets the distinct column binds this[colIndex] or {{this[colIndex]}} used in expr to determine which columns need to be selected from rows for the given expression
		/// </summary>
		/// <returns></returns>
		public static List<int> GetColumnBinds(string expr, FormulaPlaceholderType forType, List<HeaderConfig> headers)
		{
			// Returns distinct column indexes in first-seen order: indexed references matched by
			// the placeholder-type regex first, then named placeholders that match a header name
			// ignoring case.
			var cols = new List<int>();

			if (string.IsNullOrEmpty(expr))
				return cols;

			var regex = GetRegexForPlaceholderType(forType);
			foreach (Match match in regex.Matches(expr))
			{
				//this requests column
				var colIdx = SharedUtils.ParseIndex(match.Groups[1].Value);
				if (colIdx >= 0)
					cols.AddIfNotExists(colIdx);
			}

			foreach (Match match in DataNameRegex.Matches(expr))
			{
				// {{this[n]}} and {{target[n]}} placeholders are skipped here because the first
				// loop handles indexed references.
				if (!RegexThis.IsMatch(match.Value) && !RegexTarget.IsMatch(match.Value))
				{
					//this requests column
					var dataname = EnsureDataName(match.Groups[1].Value);
					var pos = headers.FindIndex(h => SharedUtils.FastEqualsIgnoreCase(h.Name, dataname));
					if (pos >= 0)
						cols.AddIfNotExists(pos);
				}


			}

			return cols;
		}

		#endregion

		public static List<string> GetNodeSetsInExpr(string expr)
		{
			List<string> result = new List<string>();

			// Example: "count(/data/items/item) > 0" yields "/data/items/item"; a repeated path is
			// listed once.
			foreach (Match match in XPathNodeSetRegex.Matches(expr))
				result.AddIfNotExists(match.Value);

			return result;
		}

		public static List<string> GetDataNamesInExpr(string expr, bool ignoreRowVars = true)
		{
			var names = new List<string>();
			foreach (Match match in DataNameRegex.Matches(expr))
			{
				// With ignoreRowVars false, {{this[2]}} comes back as this[2], since
				// EnsureDataName's lookbehind leaves it unchanged.
				if (ignoreRowVars && (RegexThis.IsMatch(match.Value) || RegexTarget.IsMatch(match.Value)))
					continue;
				//this requests column
				var dataname = EnsureDataName(match.Groups[1].Value);
				names.AddIfNotExists(dataname);
			}
			return names;
		}

		public static bool ContainsPlaceholders(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			return EvalRegex.IsMatch(text) || DataNameRegex.IsMatch(text);
		}

		public static string ReplaceWithRowValues(string expr, RowData row, List<HeaderConfig> headers, FormulaPlaceholderType forType = FormulaPlaceholderType.This, bool forEval = false)
		{
			var regex = GetRegexForPlaceholderType(forType);

			var result = regex.Replace(expr, match =>
			{
				// This ParseIndex overload also receives headers; a negative result removes the
				// placeholder from the output.
				var colIdx = SharedUtils.ParseIndex(match.Groups[1].Value, headers);
				if (colIdx < 0) return string.Empty;

				var rowData = row == null ? string.Empty : row.CellString(colIdx);

				// forEval quotes the cell by the column's DataType so it can sit inside an
				// expression; otherwise the raw cell text goes in. A null row gives empty values.
				return forEval ? GetReplacementForEval(rowData, headers[colIdx].DataType) : rowData;
			});

			//replace data names with row values
			result = DataNameRegex.Replace(result, match =>
			{
				var dataname = EnsureDataName(match.Groups[1].Value);
				//return the row data if column found in headers, otherwise return the dataname as is
				var pos = headers.FindIndex(h => SharedUtils.FastEqualsIgnoreCase(h.Name, dataname));
				if (pos >= 0)
				{
					var rowData = row == null ? string.Empty : row.CellString(pos);
					return forEval ? GetReplacementForEval(rowData, headers[pos].DataType) : rowData;
				}
				// Names matching no header stay as placeholders.
				return match.Value;
			});

			return result;
		}

		public static string ReplaceDataNames(this FormDef form, string expr, FormIndex relativeToIndex, bool forEval = false)
		{
			if (string.IsNullOrEmpty(expr))
				return forEval ? "''" : string.Empty;

			expr = DataNameRegex.Replace(expr, match =>
			{
				// In eval mode target placeholders are left in place rather than read from the
				// form.
				if (forEval && RegexTarget.IsMatch(match.Value))
					return match.Value;

				var dataname = EnsureDataName(match.Groups[1].Value);
				// The answer is looked up relative to relativeToIndex; a missing one becomes '' in
				// eval mode or empty text otherwise.
				var answer = form.Instance.GetAnswerForDataName(dataname, relativeToIndex);
				if (answer == null)
					return forEval ? "''" : string.Empty;

				if (forEval)
				{
					var originalVal = string.Empty;
					// The serialized answer value, not its display text, is quoted by the answer's
					// type, so a number stays unquoted.
					var type = GetItemDataType(answer, out originalVal);
					return GetReplacementForEval(originalVal, type);
				}

				return answer.GetDisplayText();

			});

			return expr;
		}

		public static string ReplaceEvals(this EvaluationContext ec, string text, bool decodeUnicode = true, bool noCache = false, FormInstance model = null)
		{
			// Unlike EvalText, blocks are evaluated as written, with no DS pre-evaluation and no
			// data-name substitution, so any {{name}} inside must already be a variable in ec.
			text = EvalRegex.Replace(text, match =>
			{
				var val = match.Groups[1].Value;
				if (string.IsNullOrEmpty(val))
					val = match.Groups[2].Value;

				return ec.EvalExpression(val, decodeUnicode, noCache, model);
			});

			return text;
		}

		public static string ExtractDataName(string pholder)
		{
			// Only the first data-name placeholder is used; text without one yields an empty
			// string.
			var val = DataNameRegex.Match(pholder).Groups[1].Value;
			return EnsureDataName(val);
		}

		public static List<string> ExtractDSFunctionInnerArgExternalIds(string expr)
		{
			if (!expr.HasValue())
				return new List<string>();

			if (ContainsInnerArgFuncNames(expr))
			{
				// Collects the quoted first argument of each DS call, once per distinct id.
				var matches = InnerArgFuncNameRegex.Matches(expr);
				var externalIds = new List<string>();
				for (int i = 0; i < matches.Count; i++)
					externalIds.AddIfNotExists(matches[i].Groups[2].Value);
				return externalIds;
			}

			return new List<string>();
		}

		public static string EnsureDataName(string dataname)
		{
			if (dataname == null) return null;
			// Example: " Qty[3] " becomes "Qtyzz3", while this[2] is kept as written.
			dataname = dataname.ReplaceDataNameColumnWithInternalSuffix().Trim();
			return dataname;
		}

		public static string ReplaceDataNameColumnWithInternalSuffix(this string val)
		{

			return DataNameColIndexRegex.Replace(val, m => INTERNALSUFFIX + m.Groups[1].Value);
		}

		public static string InterpolateWithTerms(string input, string termsString)
		{
			// Blank input or blank terms give an empty result, not the input unchanged.
			if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(termsString))
				return string.Empty;

			// Terms are split on spaces; {{this}} inserts the whole terms string and {{this[n]}}
			// the nth term from zero. Example: "{{this[1]}}-{{this}}" with terms "a b" gives "b-a
			// b", and {{this[5]}} there gives empty text.
			var terms = termsString.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			return Regex.Replace(
				input, @$"{OPENTAG}{THIS}(?<indexer>\[(?<index>[0-9]+)\])*{CLOSETAG}",
				match =>
				{
					// With repeated indexers such as [0][1], the group holds the last captured
					// index.
					if (match.Groups["indexer"].Success && match.Groups["index"].Success)
					{
						if (int.TryParse(match.Groups["index"].Value, out var index) && index < terms.Length)
						{
							return terms[index];
						}
					}
					else
					{
						return termsString;
					}

					return string.Empty;
				}, RegexOptions.IgnoreCase | RegexOptions.Compiled);
		}

		public static string ToInternalDataName(string fieldName, int colIndex)
		{
			// Example: ("Qty", 3) gives "Qtyzz3", the same name EnsureDataName produces for
			// Qty[3].
			return "{0}{1}{2}".FormatWith(fieldName, INTERNALSUFFIX, colIndex);
		}


		public static ItemDataType GetItemDataType(this IAnswerData answer, out string val)
		{
			if (answer == null)
			{
				val = string.Empty;
				return ItemDataType.String;
			}

			// Every non-null answer is serialized; only the type depends on its class: date, time
			// or date-time gives DateTime, decimal or integer gives Number, anything else String.
			val = XFormAnswerDataSerializer.SerializeAnswerData(answer);
			if (answer is DateTimeData || answer is DateData || answer is TimeData)
				return ItemDataType.DateTime;
			if (answer is DecimalData || answer is IntegerData)
				return ItemDataType.Number;
			return ItemDataType.String;
		}

		public static bool IsInternal(this string dataName)
		{
			// Matches "zz" followed by digits anywhere in the name, ignoring case.
			return InternalSuffixRegex.IsMatch(dataName);
		}

		public static string RemoveInternal(string dataName)
		{
			// Example: "Qtyzz3" becomes "Qty".
			return InternalSuffixRegex.Replace(dataName, string.Empty);
		}

		public static Regex GetRegexForPlaceholderType(FormulaPlaceholderType forType)
		{
			// Any value other than This or Target selects RegexThisDollar, which matches $this[n]
			// in text whose tags are already swapped.
			switch (forType)
			{
				case FormulaPlaceholderType.This:
					return RegexThis;
				case FormulaPlaceholderType.Target:
					return RegexTarget;
				default:
					return RegexThisDollar;
			}
		}

	}
}
