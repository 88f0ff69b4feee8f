/*
 * Implements repeat-aware and data-source functions for the XPath engine. It covers repeat
 * positions, prior answers, counts and answer lists over repeat instances, aggregates over
 * data-source rows, string helpers, checklist tests and pivoting. The repeat functions compare the
 * argument reference with the evaluation context. When the argument is no deeper than the context,
 * they re-anchor it at the context's grandparent so that every sibling instance is expanded.
 * DSAggregateFn resolves either a question linked to a data source, or a data source by GUID or
 * external id. It applies an optional inner filter and then passes the rows to RowDataAggregate,
 * which dispatches on the function name. Pivot evaluates each argument through its own Pivot
 * before deciding whether the call can be evaluated normally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Instance;
using NRosa.Xform.Util;
using System.Text;
using System.Text.RegularExpressions;
using NRosa.Core.Model.Utils;
using System.Xml.XPath;
using ServiceStack;
using NRosa;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile.Models;

namespace NRosa.Xpath.Expr
{
    public partial class XPathFuncExpr : XPathExpression
    {
        /// <summary>
        /// Returns a 1-based position from the last multiplicity of the reference, so a
        /// multiplicity of 2 gives 3; a null reference gives 0.
        /// </summary>
        static double RptPosition(NRosa.Core.Model.Instance.TreeReference refAt)
        {
            if(refAt == null)
            {
                return 0;
            }

            return Convert.ToDouble(1 + refAt.GetMultLast());
        }

        public static Object RptPrior(Object[] vals, NRosa.Core.Model.Instance.FormInstance model, NRosa.Core.Model.Condition.EvaluationContext ec)
        {
            if (model == null)
            {
                return string.Empty;
            }

            // The first argument is read as a data name and mapped to a generic reference by the
            // model.
            var currentRef = ToString(vals[0], true);

            //The current reference (eg repeat 1, answer *[1])
            var currentContextRef = model.GetRefForDataName(currentRef);

            // Binding the generic reference to the context reference selects the concrete instance
            // being evaluated; its parent's multiplicity is the current repeat index.
            var n_currentContextRef = currentContextRef.Contextualize(ec.GetContextRef());

            // This exit returns null rather than an empty string.
            if (n_currentContextRef == null || n_currentContextRef.Size() == 0)
            {
                return null;
            }
            
            var currParentQuestionIdx = n_currentContextRef.GetParentRef().GetMultLast();


            // With an index below 1, no instance can have a smaller index, so there are no prior
            // answers.
            if (currParentQuestionIdx < 1)
            {
                return string.Empty;
            }

            // Without a second argument the count is effectively unlimited; with one, it caps how
            // many prior answers are returned.
            var takeCountMax = 99999;
            if (vals.Length > 1)
            {
                takeCountMax = (int)ToInt(vals[1]);
            }

            // When the generic reference is no deeper than the context, it is anchored at the
            // context's grandparent so expansion yields all sibling instances instead of only the
            // current one.
            if(currentContextRef.Size() <= ec.GetContextRef().Size() && ec.GetContextRef().Size() > 1)
            {
                currentContextRef = currentContextRef.Contextualize(ec.GetContextRef().GetParentRef().GetParentRef());
            }

            var nodeset = model.ExpandReference(currentContextRef);

            // Keyed by instance index, so each earlier instance contributes one reference.
            var priorRefs = new Dictionary<int, TreeReference>();
            
            foreach (TreeReference r in nodeset)
            {
                var parentIdx = r.GetParentRef().GetMultLast();

                if (parentIdx < currParentQuestionIdx)
                {
                    priorRefs.Add(parentIdx, r);
                }
            }

            // Nearest prior instances come first: at index 3 the keys 0, 1, 2 become 2, 1, 0, and
            // a limit of 2 keeps 2 and 1.
            var priorRefsOrdered = priorRefs.OrderByDescending(kv => kv.Key).Take(takeCountMax);

            var dataElement = model.ResolveReference(n_currentContextRef);

            // The current element's type decides whether every prior answer is collected as a
            // number or as a serialized string.
            var isNumeric = dataElement.IsNumeric();

            IList results = null;

            if (isNumeric)
            {
                results = new List<Double>();
            }
            else
            {
                results = new List<String>();
            }

            foreach (var r in priorRefsOrdered)
            {
                var tElement = model.ResolveReference(r.Value);

                if (tElement != null)
                {

                    var data = tElement.GetValue();

                    if (isNumeric)
                    {
                        // A missing value counts as 0 in the numeric list.
                        Double dVal = data != null ? ToNumeric(data.UnPack()) : 0;
                        results.Add(dVal);
                    }
                    else
                    {
                        results.Add(XFormAnswerDataSerializer.SerializeAnswerData(data));
                    }
                }
            }

            // A limit of 1 or less returns a single value, the nearest prior answer, or an empty
            // string when there is none.
            if (takeCountMax <= 1)
            {
                return results.Count > 0 ? results[0] : string.Empty;
            }

            return results;
        }

        /// <summary>
        /// Counts the nodes in the nodeset, or the expanded sibling instances when the reference
        /// lies at or above the context level.
        /// </summary>
        public static Double RptCount(XPathNodeset nodeset, NRosa.Core.Model.Instance.FormInstance model, NRosa.Core.Model.Condition.EvaluationContext evalContext)
        {
            if (nodeset.Nodes.Count == 0)
            {
                return (0);
            }

            
            var currentContextRef = nodeset.Nodes;

            //An element can only contain a single question
            var foundFormElem = model.GetElementForRef(nodeset.Nodes[0], null);

            // A non-leaf element is a group, and its reference is treated as one level deeper in
            // the depth comparison below; for example, a group reference of size 3 against a
            // context of size 4 compares 4 <= 4 and is expanded.
            var isGroup = !foundFormElem.IsLeaf();

            //If the reference we have doesn't point to the current context
            //and is actually *[1]/phone_repeat_count, then take our entire 
            //expanded path (a phone list)
            if(nodeset.Nodes[0].Size() + (isGroup ? 1 : 0) <= evalContext.GetContextRef().Size() && evalContext.GetContextRef().Size() > 1) {
                currentContextRef = model.ExpandReference(nodeset.Nodes[0].Genericize().Contextualize(evalContext.GetContextRef().GetParentRef().GetParentRef()));
            }

            return currentContextRef.Count;
        }

        /// <summary>
        /// Collects the answers of every resolvable node as numbers or strings. The first
        /// resolvable element, or forceNumeric, fixes the list type for all later elements.
        /// </summary>
        public static IList RptListOfAnswers(XPathNodeset nodeset, NRosa.Core.Model.Instance.FormInstance model, NRosa.Core.Model.Condition.EvaluationContext evalContext, bool forceNumeric)
        {
            if (nodeset.Nodes.Count == 0)
            {
                return new List<String>();
            }
            
            var currentContextRef = nodeset.Nodes;

            // Same re-anchoring as in RptPrior: a reference no deeper than the context is expanded
            // from the context's grandparent.
            if (nodeset.Nodes[0].Size() <= evalContext.GetContextRef().Size() && evalContext.GetContextRef().Size() > 1)
            {
                currentContextRef = model.ExpandReference(nodeset.Nodes[0].Genericize().Contextualize(evalContext.GetContextRef().GetParentRef().GetParentRef()));
            }

            if (currentContextRef.Count == 0)
            {
                return new List<String>();
            }

            IList results = null;

            bool isNumeric = false;

            foreach(var r in currentContextRef)
            {
                var tElement = model.ResolveReference(r);

                if (tElement != null)
                {
                    // The list is created lazily. If no reference resolves, results stays null and
                    // null is returned.
                    if(results == null)
                    {
                        isNumeric = forceNumeric || tElement.IsNumeric();

                        if(isNumeric)
                        {
                            results = new List<Double>();
                        }
                        else
                        {
                            results = new List<String>();
                        }
                    }

                    var data = tElement.GetValue();

                    if (isNumeric)
                    {
                        // Missing values become 0, so numeric lists keep one entry per resolved
                        // element.
                        Double dVal = data != null ? ToNumeric(data.UnPack()) : 0;
                        results.Add(dVal);
                    }
                    else
                    {
                        results.Add(XFormAnswerDataSerializer.SerializeAnswerData(data));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Accepts one to three arguments: the target (a field nodeset or a data-source
        /// identifier), an optional column index, and a third argument that this method does not
        /// read.
        /// </summary>
        public static object DSAggregateFn(XPathFuncExpr expr, Object[] vals, NRosa.Core.Model.Condition.EvaluationContext ec, NRosa.Core.Model.Instance.FormInstance model)
        {

            if (vals.Length < 1 || vals.Length > 3)
            {
                throw ParamsException(expr);
            }

            var fieldRef = vals[0];

            int colIdx = 0;

            //Table column is optional
            if (vals.Length > 1 && !SharedUtils.FastEqualsIgnoreCase(expr.FnName, "DSCOUNT", false))
            {
                colIdx = (int)ToInt(vals[1]);
            }

            // Each inner argument is evaluated now and stored as a formula field variable, and
            // only then is the filter prepared, so the filter sees current form values.
            if (expr.InnerFilter != null && expr.InnerArgs.Count > 0)
            {
                foreach (var k in expr.InnerArgs)
                {
                    expr.InnerFilter.FormulaFieldVars[k.Key] = Unpack(k.Value.Eval(model, ec));
                }

                expr.InnerFilter.Prepare();

            }

            // A nodeset argument names a form field whose choices are the rows to aggregate.
            var nsFieldRef = (fieldRef == null ? null : fieldRef as XPathNodeset);

            if (nsFieldRef != null)
            {
                var itemRef = nsFieldRef.Nodes[0];
                var nextQuestion = NRosa.Core.Model.FormDef.FindQuestionByRef(itemRef, model.GetFormDef(), false);

                if(nextQuestion == null)
                {
                    // The lookup is retried with the last flag set to true when the first pass
                    // finds nothing.
                    nextQuestion = NRosa.Core.Model.FormDef.FindQuestionByRef(itemRef, model.GetFormDef(), true);
                }

                if (nextQuestion == null)
                {
                    throw new XPathUnhandledException("Field '" + itemRef.GetNameLast() + "' was not found");
                }

                var valList = nextQuestion.Choices;

                if (valList == null)
                {
                    throw new XPathUnhandledException("Field '" + itemRef.GetNameLast() + "' does not contain rows");
                }

                if (nextQuestion.DataSource == null)
                {
                    throw new XPathUnhandledException("Field '" + itemRef.GetNameLast() + "' should be linked to a Data Source");
                }

                // Column header configs supply the data type used to read the chosen column.
                var columns = nextQuestion.DataSource.GetHeaderConfigs();

                if(expr.InnerFilter != null)
                {
                    valList = valList.FilterAndDistinct(new List<Synotec.Common.RowFormula>(){ expr.InnerFilter}, columns, null, 0);
                }

                // When the column index is past the known headers, the column is read as a string.
                var lastColumnCfg = Synotec.Common.ItemDataType.String;

                if (columns.Count > colIdx)
                {
                    lastColumnCfg = columns[colIdx].DataType;
                }

                return RowDataAggregate(valList, expr.FnName, colIdx, lastColumnCfg);
            }

            // Otherwise the first argument is a data-source identifier given as a string.
            var targetStr = fieldRef as string;

            if (fieldRef == null)
            {
                throw ParamsException(expr);
            }

            Synotec.Common.IDataSource ds = null;

            // A GUID that is a formula data-source id is looked up among the form's own data
            // sources; any other GUID goes to the global lookup.
            if(Guid.TryParse(targetStr, out var valGuid))
            {
                if(Synotec.Common.FormulaDataSource.IsFormulaDataSourceId(valGuid))
                {
                    ds = model?.GetFormDef()?.DataSources?.ContainsKey(valGuid.ToString()) == true ? model.GetFormDef().DataSources[valGuid.ToString()] : null;
                    
                }
                else
                {
                    ds = Synotec.Mobile.Models.DataSource.Get(valGuid);
                }
                
            }
            else
            {
                // A non-GUID value is tried as an external id, first globally and then among the
                // form's formula data sources.
                ds = Synotec.Mobile.Models.DataSource.GetByExternalId(targetStr);

                if (ds == null)
                {
                    ds = model?.GetFormDef()?.DataSources.Values?.FirstOrDefault(d => d is Synotec.Common.FormulaDataSource && d.ExternalId == targetStr);
                }
            }


            if (ds == null)
            {
                throw new XPathUnhandledException("Data Source '" + targetStr + "' was not found");
            }

            var lastCfg = Synotec.Common.ItemDataType.String;
            var heads = ds.GetHeaderConfigs();

            //Determine last column first
            if (heads.Count > colIdx)
            {
                lastCfg = heads[colIdx].DataType;
            }


            //Ready lookup behavior
            var colList = new List<int>() { colIdx };

            List<Synotec.Common.RowFormula> formulas = null;

            if (expr.InnerFilter != null)
            {
                colList.AddRange(expr.InnerFilter.FormulaRowVars.Keys);
                formulas = new List<Synotec.Common.RowFormula>() { expr.InnerFilter };
            }

            // Mobile data sources load their rows first, with the filter formulas, and aggregate
            // Rows; any other source aggregates its Choices.
            if (ds is Synotec.Mobile.Models.DataSource mds)
            {
                mds.LoadRows(colList, true, formulas);

                return RowDataAggregate(mds.Rows, expr.FnName, colIdx, lastCfg);
            }

            return RowDataAggregate(ds.Choices, expr.FnName, colIdx, lastCfg);
        }


        /// <summary>
        /// Dispatches on the function name, matched case-insensitively. A null row list gives an
        /// empty string, and DSCOUNT returns the row count even when it is zero.
        /// </summary>
        private static object RowDataAggregate<T>(List<T> rows, String fnName, int colIdx, Synotec.Common.ItemDataType colType) where T : Synotec.Common.RowData
        {
            if (rows == null)
            {
                return String.Empty;
            }

            if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSCOUNT", false))
            {
                return rows.Count;
            }

            if (rows.Count == 0)
            {
                return String.Empty;
            }

            // DSSUM returns the raw sum, with no DateTime conversion.
            if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSSUM", false))
            {
                return rows.Sum(r => r.CellNumeric(colIdx, colType));
            }

            double? target = null;

            if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSAVG", false))
            {
                target = rows.Average(r => r.CellNumeric(colIdx, colType));
            }
            else if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSMAX", false))
            {
                target = rows.Max(r => r.CellNumeric(colIdx, colType));
            }
            else if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSMIN", false))
            {
                target = rows.Min(r => r.CellNumeric(colIdx, colType));
            }

            // For date columns the numeric result is treated as ticks, so DSMAX over dates returns
            // the DateTime of the largest tick value.
            if (target != null)
            {
                if(colType == Synotec.Common.ItemDataType.DateTime)
                {
                    return new DateTime((long)target.Value);
                }

                return target.Value;
            }

            //Last string values-only
            Synotec.Common.RowData target2 = null;

            // Names that match no aggregate reach this point; only DSFIRST and DSLAST pick a row,
            // and every other name returns an empty string.
            if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSFIRST", false))
            {
                target2 = rows.First();
            }
            else if (SharedUtils.FastEqualsIgnoreCase(fnName, "DSLAST", false))
            {
                target2 = rows.Last();
            }

            if (target2 == null)
            {
                return String.Empty;
            }

            // The row's cell is read according to the column type; the date read passes the
            // DateHelper date as its second argument.
            if (colType == Synotec.Common.ItemDataType.DateTime)
            {
                return target2.CellDate(colIdx, DateHelper.GetDate(1970, 1, 1).Value);
            }

            if (colType == Synotec.Common.ItemDataType.Number)
            {
                return target2.CellNumeric(colIdx, Synotec.Common.ItemDataType.Number);
            }

            return target2.CellString(colIdx);
        }

        /**
	     * Join a series of String arguments together with the given separator
	     */
        public static String Join(Object oSep, Object[] argVals)
        {
            // Puts the separator only between items: with "-" and arguments a, b, c the result is
            // "a-b-c", and no arguments give an empty string.
            var separator = ToString(oSep, true);

            var final = new StringBuilder();

            for (var i = 0; i < argVals.Length; i++)
            {
                final.Append(ToString(argVals[i], true));

                if (i < argVals.Length - 1)
                {
                    final.Append(separator);
                }
            }

            return final.ToString();
        }

        public static String Substring(Object o1, Object o2, Object o3)
        {
            var input = ToString(o1, true);
            var start = Convert.ToInt32(ToInt(o2));
            // When the third argument is null, the end defaults to the input length.
            var end = o3 != null ? Convert.ToInt32(ToInt(o3)) : input.Length;
            
            //negative start means from the end
            if (start < 0)
            {
                // A negative index counts back from the end: with "hello", a start of -3 becomes
                // 2.
                start = input.Length + start;
            }

            if (end < 0)
            {
                end = input.Length + end;
            }

            return SharedUtils.SubstringSafe(input, start, end);
        }

        public static String Substitute(Object o1, Object o2, Object o3)
        {
            var input = ToString(o1, true);

            var sequence = ToString(o2, true);

            var replacement = ToString(o3, true);

            // Replaces every occurrence, matched literally and case-sensitively. An empty sequence
            // leaves the input unchanged.
            return sequence.Length == 0 ? input : input.Replace(sequence, replacement);
        }

        public static bool Checklist(Object oMin, Object oMax, Object[] factors)
        {
            // Both bounds are converted to integers, and a negative bound disables that side of
            // the check.
            var min = Convert.ToInt32(ToNumeric(oMin));
            var max = Convert.ToInt32(ToNumeric(oMax));


            int selected = 0;
            for (int i = 0; i < factors.Length; i++)
            {
                if (ToBoolean(factors[i]))
                {
                    selected++;
                }
            }

            //Check criteria
            var lowCriteria = (min < 0 || selected >= min);
            // For example, a minimum of 2 and a maximum of -1 with three true factors gives true.
            var highCriteria = (max < 0 || selected <= max);


            return lowCriteria && highCriteria;
        }

        /// <summary>
        /// Sums the weights of the checked flags and requires the total to lie within both bounds
        /// inclusively; unlike Checklist, negative bounds are compared as plain numbers. Weights
        /// must have at least as many entries as flags.
        /// </summary>
        public static bool ChecklistWeighted(Object oMin, Object oMax, Object[] flags, Object[] weights)
        {
            var min = ToNumeric(oMin);
            var max = ToNumeric(oMax);
            var total = 0.0;
           
            for (int i = 0; i < flags.Length; i++)
            {
                var isChecked = ToBoolean(flags[i]);
                var weight = ToNumeric(weights[i]);

                if (isChecked)
                {
                    total += weight;
                }

            }

            return total >= min && total <= max;
        }

        public static bool RunRegex(Object o1, Object o2)
        {
            var val = ToString(o1, true);
            var regex = ToString(o2, true);

            // IsMatch succeeds on a match anywhere in the value unless the pattern is anchored;
            // Singleline lets "." match newlines.
            return Regex.IsMatch(val, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
		
        private static Object[] SubsetArgList(Object[] args, int start)
		{
			// Takes every argument from start onward.
			return SubsetArgList(args,start,1);
		}
	
        /// <summary>
        /// Returns every skip-th argument beginning at start. For example, five arguments with
        /// start 1 and skip 2 give size floor(3/2)+1 = 2, holding items 1 and 3.
        /// </summary>
        private static Object[] SubsetArgList(Object[] args, int start, int skip)
		{
			if(start > args.Length || skip < 1) {
				throw new Exception("error in subsetting arglist");
			}
			
			// Floor division keeps the size right when start equals the length: floor(-1/skip) is
			// -1, so the array is empty.
			Object[] subset = new Object[DivLongNotSuck(args.Length-start-1,skip) + 1];
			
			for(int i = start, j = 0; i < args.Length; i += skip, j++)
			{
				subset[j] = args[i];
			}
			return subset;
		}
	
        /// <summary>
        /// Modulo whose result lies in [0, b) for positive b, so -1 mod 3 gives 2 instead of -1.
        /// </summary>
        private static long ModLongNotSuck(long a, long b)
		{
			return ((a % b) + b) % b;
		}
		
        /// <summary>
        /// Floor division built on that modulo: -1 div 3 is (-1 - 2) / 3 = -1, whereas plain
        /// integer division gives 0.
        /// </summary>
        private static long DivLongNotSuck(long a, long b)
		{
			return (a - ModLongNotSuck(a,b))/b;
		}

        /// <summary>
        /// Nodesets are reduced to their unpacked value; anything else is returned unchanged.
        /// </summary>
        public static Object Unpack(Object o)
        {
            if (o is XPathNodeset ns)
            {
                return ns.Unpack();
            }

            return o;
        }

        public override Object Pivot(NRosa.Core.Model.Instance.FormInstance model, NRosa.Core.Model.Condition.EvaluationContext evalContext, List<Object> pivots, Object sentinal)
        {

            string name = FnName;

            Object[] evaledArgs = new Object[Args.Length];

            //CASES WHERE WE JUST RETURN NULL, only in string-length right now
            var cases = new string[] { "string-length" };

            var passThrough = false;

            foreach (var testCase in cases)
            {

                if (testCase.EqualsIgnoreCase(name))
                {
                    passThrough = true; break;
                }
            }


            for (int i = 0; i < Args.Length; ++i)
            {
                evaledArgs[i] = Args[i].Pivot(model, evalContext, pivots, sentinal);
            }			

			bool hasNull = false;

            // The loop returns on the first sentinel but only records nulls, so a sentinel
            // anywhere among the arguments wins over nulls.
            for (int i = 0; i < evaledArgs.Length; ++i)
            {
                if (evaledArgs[i] == null)
                {
                    hasNull = true;
                }
                else if (sentinal.Equals(evaledArgs[i]))
                {
                    if (passThrough)
                    {
                        return sentinal;
                    }
                    throw new UnpivotableExpressionException();
                }
            }

            if (hasNull)
            {
                if (passThrough)
                {
                    return null;
                }
                throw new UnpivotableExpressionException();
            }

            // When no argument is null or the sentinel, the call is evaluated normally; the
            // pivoted argument values are not used here.
            return Eval(model, evalContext);
        }
    }
}
