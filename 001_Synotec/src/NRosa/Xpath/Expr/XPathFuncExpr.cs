/*
 * Represents a function call inside an XPath expression tree: a function name plus argument
 * expressions, which it can print, compare, serialize and evaluate. Eval evaluates every argument
 * first, then resolves the name in a fixed order: the static function table shared by all
 * instances, then the context's built-in values, then the context's custom handlers. If none of
 * these resolves the name, it throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Synotec.Common;
using Synotec.Common.Utils;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services;
using NRosa.Core.Util;
using NRosa.Core.Util.Externalizable;

namespace NRosa.Xpath.Expr
{
    public partial class XPathFuncExpr : XPathExpression
    {
        public string FnName { get; set; }
        public XPathExpression[] Args { get; set; }
        public Dictionary<string, XPathPathExpr> InnerArgs { get; set; }
        RowFormula InnerFilter { get; set; }
        public bool IsRepeatFunc { get; private set; }
        public bool IsRepeatFieldObservingFunc { get; private set; }
        private static readonly List<string> _innerArgFuncNames;
        private static readonly List<string> _repeatFuncNames;
        private static readonly List<string> _repeatFieldObservingFuncNames;
        /// <summary>
        /// Keyed by function name; each entry receives this node, the already evaluated arguments,
        /// the context and the form instance.
        /// </summary>
        private static Dictionary<string, Func<XPathFuncExpr, object[], EvaluationContext, FormInstance, object>> _functions;

        public XPathFuncExpr()
        {
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{func-expr:");
            sb.Append(FnName);
            sb.Append(",{");
            for (var i = 0; i < Args.Length; i++)
            {
                sb.Append(Args[i]);
                if (i < Args.Length - 1)
                {
                    sb.Append(",");
                }
            }

            sb.Append("}}");
            return sb.ToString();
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object o)
        {
            if (!(o is XPathFuncExpr))
            {
                return false;
            }

            var comparison = (XPathFuncExpr)o;
            // Name comparison is case-sensitive, and a count mismatch returns early before the
            // element-wise array comparison.
            if (!FnName.Equals(comparison.FnName) || Args.Length != comparison.Args.Length)
            {
                return false;
            }

            return ExtUtil.ArrayEquals(Args, comparison.Args);
        }

        public override void ReadExternal(BinaryReader dataIn, PrototypeFactory pf)
        {
            FnName = (string)ExtUtil.Read(dataIn, typeof(string));
            // Arguments are read as a polymorphic list so each element comes back as its concrete
            // expression type; the read order, name then list, must match WriteExternal.
            var v = (List<object>)ExtUtil.Read(dataIn, new ExtWrapListPoly(), pf);
            Args = new XPathExpression[v.Count];
            for (var i = 0; i < Args.Length; i++)
            {
                Args[i] = (XPathExpression)v[i];
            }
        }

        public override void WriteExternal(BinaryWriter dataOut)
        {
            var v = new List<object>();
            for (var i = 0; i < Args.Length; i++)
            {
                v.Add(Args[i]);
            }

            // Write order must stay in step with ReadExternal.
            ExtUtil.Write(dataOut, FnName);
            ExtUtil.Write(dataOut, new ExtWrapListPoly(v));
        }

        public override object Eval(FormInstance model, EvaluationContext evalContext)
        {
            var args = new object[Args.Length];
            var functionHandlers = evalContext.GetFunctionHandlers();

            // Arguments are evaluated eagerly before dispatch, so each one is computed even if the
            // resolved function never uses it.
            for (var i = 0; i < Args.Length; i++)
            {
                args[i] = Args[i].Eval(model, evalContext);
            }

            // The static table wins over a built-in value or handler registered under the same
            // name.
            if (_functions.ContainsKey(FnName))
            {
                return _functions[FnName](this, args, evalContext, model);
            }

            if (evalContext.BuiltInValues.ContainsKey(FnName))
            {
                // With no arguments, a built-in name yields its stored value unchanged.
                if (Args.Length == 0)
                {
                    return evalContext.BuiltInValues[FnName];
                }

                // COUNTER with an argument left-pads with zeros to that width. For example, value
                // "7" with argument 3 gives "007", and with argument 0 it stays "7". Any other
                // built-in name called with arguments falls through to the handlers.
                if (SharedUtils.FastEqualsIgnoreCase(FnName, "COUNTER", false))
                {
                    var v = evalContext.BuiltInValues[FnName];
                    var amount = (int)ToInt(args[0]);
                    return v.PadLeft(Math.Max(amount, v.Length), '0');
                }
            }

            if (functionHandlers.ContainsKey(FnName))
            {
                var handler = functionHandlers[FnName];
                // A name mapped to a null handler is treated as unknown and reaches the exception
                // below.
                if (handler != null)
                {
                    return EvalCustomFunction(handler, args);
                }
            }

            throw new XPathUnhandledException("Unknown function '" + FnName + "'");
        }

        /// <summary>
        /// Declared to return object so it can stand where a value is expected, but it always
        /// throws.
        /// </summary>
        private static object ThrowParamsEx(XPathFuncExpr expr)
        {
            throw ParamsException(expr);
        }

        private static Exception ParamsException(XPathFuncExpr expr)
        {
            return new XPathUnhandledException("Function '" + expr.FnName + "' has invalid parameters");
        }
    }
}
