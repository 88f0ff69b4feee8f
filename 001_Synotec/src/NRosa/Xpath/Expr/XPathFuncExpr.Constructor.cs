using System;
using System.Collections.Generic;
using Synotec.Common;
using Synotec.Common.Utils;
using NRosa.Core.Model.Instance;

namespace NRosa.Xpath.Expr
{
    public partial class XPathFuncExpr : XPathExpression
    {
        /// <summary>
        /// Builds a call as the parser reads it. Names are matched without regard to case, so
        /// sum() is a repeat function as SUM() is. For the functions that take an inner filter
        /// (DS aggregates, LIST, TOLIST) the filter is the trailing text argument (see
        /// FilterArgIndex); it becomes InnerFilter, a RowFormula in the {{...}} placeholder form:
        /// $this[n] / {{this[n]}} read row column n, $this / {{this}} the list value being
        /// filtered, and every other $name / {{name}} or /data/... path a form field, evaluated
        /// into the filter through InnerArgs before each use.
        /// </summary>
        public XPathFuncExpr(string fnName, XPathExpression[] args)
        {
            FnName = fnName;
            Args = args ?? new XPathExpression[0];
            InnerArgs = new Dictionary<string, XPathPathExpr>(StringComparer.OrdinalIgnoreCase);

            var upperName = fnName.ToUpperInvariant();
            IsRepeatFunc = _repeatFuncNames.Contains(upperName);
            IsRepeatFieldObservingFunc = _repeatFieldObservingFuncNames.Contains(upperName);

            if (_innerArgFuncNames.Contains(upperName))
            {
                var filterIndex = FilterArgIndex(upperName);
                if (filterIndex >= 0)
                {
                    InitInnerFilter(((XPathStringLiteral)Args[filterIndex]).Value);
                }
            }
        }

        /// <summary>
        /// Which argument holds the filter, or -1: the third argument of a DS aggregate (source,
        /// column, filter), or the second of DSCOUNT when it is not a column number (DSCOUNT
        /// ignores the column); the second argument of LIST (regex, filter); the last argument of
        /// TOLIST when it has two or more (the one ToList leaves out as a value source). Only a
        /// string literal can be a filter.
        /// </summary>
        private int FilterArgIndex(string upperName)
        {
            int index;
            if (upperName == "LIST")
            {
                index = Args.Length == 2 ? 1 : -1;
            }
            else if (upperName == "TOLIST")
            {
                index = Args.Length >= 2 ? Args.Length - 1 : -1;
            }
            else if (Args.Length == 3)
            {
                index = 2;
            }
            else if (upperName == "DSCOUNT" && Args.Length == 2
                && Args[1] is XPathStringLiteral s && !double.TryParse(s.Value, out _))
            {
                index = 1;
            }
            else
            {
                index = -1;
            }

            return index >= 0 && Args[index] is XPathStringLiteral literal && literal.Value.HasValue() ? index : -1;
        }

        private void InitInnerFilter(string filter)
        {
            // /data/... paths become field placeholders named by their last step
            foreach (var path in FormulaUtils.GetNodeSetsInExpr(filter))
            {
                var name = path.TrimEnd('/');
                name = name.Substring(name.LastIndexOf('/') + 1);
                if (!InnerArgs.ContainsKey(name))
                {
                    InnerArgs[name] = (XPathPathExpr)XPathParseTool.ParseXPath(path.TrimEnd('/'));
                }
                filter = filter.Replace(path, FormulaUtils.OPENTAG + name + FormulaUtils.CLOSETAG);
            }

            // $name and $name[n] (placeholders already turned into variables) back to {{...}}
            filter = System.Text.RegularExpressions.Regex.Replace(
                filter,
                @"\$([\p{L}_](?:[\p{L}\p{Nd}_]|[.\-](?=[\p{L}\p{Nd}_]))*(\[[^\]]*\])?)",
                m => FormulaUtils.OPENTAG + m.Groups[1].Value + FormulaUtils.CLOSETAG);

            InnerFilter = new RowFormula(filter, FormulaPlaceholderType.This);

            foreach (var field in InnerFilter.FormulaFieldVars.Keys)
            {
                if (!InnerArgs.ContainsKey(field) && !field.Equals(FormulaUtils.THIS, StringComparison.OrdinalIgnoreCase))
                {
                    InnerArgs[field] = XPathPathExpr.ForDataName(field);
                }
            }
        }

        /// <summary>
        /// What a call reads: its arguments, its filter's fields, and for VAL and PRIOR with a
        /// literal data name, that field.
        /// </summary>
        internal override void CollectTriggers(TreeReference contextRef, TreeReference currentRef, FormInstance model, List<TreeReference> triggers)
        {
            foreach (var arg in Args)
            {
                arg.CollectTriggers(contextRef, currentRef, model, triggers);
            }

            foreach (var inner in InnerArgs.Values)
            {
                inner.CollectTriggers(contextRef, currentRef, model, triggers);
            }

            if (model != null && Args.Length > 0 && Args[0] is XPathStringLiteral name
                && (FnName.Equals("VAL", StringComparison.OrdinalIgnoreCase) || FnName.Equals("PRIOR", StringComparison.OrdinalIgnoreCase)))
            {
                XPathPathExpr.ForDataName(name.Value).CollectTriggers(contextRef, currentRef, model, triggers);
            }
        }
    }
}
