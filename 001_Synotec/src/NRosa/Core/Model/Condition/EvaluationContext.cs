// NRosa ENGINE SKELETON (placeholder signatures from gaps/nrosa.md Appendix A): replace with the real implementation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services.Locale;
using NRosa.Core.Util.Externalizable;
using NRosa.Form.Api;
using NRosa.Model.Xform;
using NRosa.Xpath;
using NRosa.Xpath.Expr;
using Synotec.Common;

namespace NRosa.Core.Model.Condition
{
    public class EvaluationContext
    {
        public EvaluationContext(TreeReference contextRef) { }
        public EvaluationContext(bool b) { }
        public EvaluationContext(EvaluationContext parent, TreeReference contextRef) { }
        public void SetVariable(string name, object value) => throw null;
        public void SetVariables(Dictionary<string, object> vars) => throw null;
        public void SetVariableTyped(string name, string value, Synotec.Common.ItemDataType type, string dateFormat) => throw null;
        public void RefreshGlobalValues() => throw null;
        public static void ClearHotData() => throw null;
        public Dictionary<string, string> BuiltInValues { get; set; }   // must be case-insensitive (keys written lower/upper case)
        public TreeReference GetContextRef() => throw null;
        public Dictionary<string, IFunctionHandler> GetFunctionHandlers() => throw null;   // ? any string-keyed map with ContainsKey/indexer
        public object GetVariable(string name) => throw null;
        public static bool HasHotData(HotDataType t) => throw null;
        public static object GetHotData(HotDataType t) => throw null;
        public static string HotDataFor;
        public static void InitHotData(string name) => throw null;
        public static void SetHotData(HotDataType t, object v) => throw null;
    }
}
