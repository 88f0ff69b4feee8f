using System.Globalization;
using NRosa.Core.Model.Instance;
using Synotec.Common;
using Synotec.Common.Utils;
using Synotec.Mobile;
using Synotec.Mobile.Utils;

namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// What an XPath evaluation runs against besides the instance: the context node (relative
    /// paths, current(), repeat functions), the variables ($name, keys without '$'), the built-in
    /// values answered by zero-argument calls and the *-prefixed lookup functions, and custom
    /// function handlers. All three maps ignore case (formulas write "orgmeta-x" and read
    /// "ORGMETA-X"). A child context made for one node shares its parent's maps. Hot data (the
    /// capture date/position of media being saved) is global.
    /// </summary>
    public class EvaluationContext
    {
        private static readonly object _hotDataLock = new object();
        private static readonly Dictionary<HotDataType, object> _hotData = new Dictionary<HotDataType, object>();

        private readonly Dictionary<string, object> _variables;
        private readonly Dictionary<string, IFunctionHandler> _functionHandlers;
        private readonly TreeReference _contextRef;
        private readonly TreeReference _originalContextRef;

        /// <summary>
        /// The root context of a form: loads the global values and evaluates relative to
        /// contextRef (the instance root).
        /// </summary>
        public EvaluationContext(TreeReference contextRef) : this(true)
        {
            _contextRef = contextRef;
            _originalContextRef = contextRef;
        }

        /// <summary>
        /// A context without a context node. With loadGlobalValues the time zone offset, the
        /// organisation, user, user group and global values are loaded (RefreshGlobalValues);
        /// without it only TZOFFSET is set, giving a clean context.
        /// </summary>
        public EvaluationContext(bool loadGlobalValues)
        {
            BuiltInValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            _functionHandlers = new Dictionary<string, IFunctionHandler>(StringComparer.OrdinalIgnoreCase);
            BuiltInValues["TZOFFSET"] = TimeZoneOffset();

            if (loadGlobalValues)
            {
                RefreshGlobalValues();
            }
        }

        /// <summary>
        /// A context for evaluating at one node: shares the parent's built-in values, variables
        /// and function handlers. A null contextRef keeps the parent's node; a null parent gives
        /// a new context with the global values loaded.
        /// </summary>
        public EvaluationContext(EvaluationContext parent, TreeReference contextRef)
        {
            var source = parent ?? new EvaluationContext(true);
            BuiltInValues = source.BuiltInValues;
            _variables = source._variables;
            _functionHandlers = source._functionHandlers;
            _contextRef = contextRef ?? source._contextRef;
            _originalContextRef = _contextRef;
        }

        /// <summary>
        /// The context of a predicate: the node being filtered becomes the context node, while
        /// current() still gives the node the whole expression is evaluated for.
        /// </summary>
        internal EvaluationContext(EvaluationContext parent, TreeReference nodeRef, TreeElement node)
        {
            BuiltInValues = parent.BuiltInValues;
            _variables = parent._variables;
            _functionHandlers = parent._functionHandlers;
            _contextRef = nodeRef;
            _originalContextRef = parent._originalContextRef;
            ContextNode = node;
        }

        public Dictionary<string, string> BuiltInValues { get; }

        /// <summary>
        /// The element a predicate is evaluated at (null outside predicates, or for the document
        /// node).
        /// </summary>
        internal TreeElement ContextNode { get; }

        /// <summary>
        /// The data name whose hot data is held, set by InitHotData.
        /// </summary>
        public static string HotDataFor { get; private set; }

        public TreeReference GetContextRef()
        {
            return _contextRef;
        }

        /// <summary>
        /// The node current() stands for: the context node of the whole expression.
        /// </summary>
        internal TreeReference GetOriginalContextRef()
        {
            return _originalContextRef;
        }

        public Dictionary<string, IFunctionHandler> GetFunctionHandlers()
        {
            return _functionHandlers;
        }

        /// <summary>
        /// The value of $name, or null when no such variable is set.
        /// </summary>
        public object GetVariable(string name)
        {
            return name != null && _variables.TryGetValue(name, out var value) ? value : null;
        }

        public void SetVariable(string name, object value)
        {
            _variables[name] = value;
        }

        /// <summary>
        /// Replaces every variable with the given ones; null just clears them.
        /// </summary>
        public void SetVariables(Dictionary<string, object> variables)
        {
            _variables.Clear();
            if (variables == null)
            {
                return;
            }

            foreach (var v in variables)
            {
                _variables[v.Key] = v.Value;
            }
        }

        /// <summary>
        /// Sets a variable from a data source cell: a number column gives a double and a date
        /// column a DateTime (read with dateFormat first) when the text parses, anything else the
        /// text itself.
        /// </summary>
        public void SetVariableTyped(string name, string value, ItemDataType type, string dateFormat)
        {
            object typed = value ?? string.Empty;

            if (type == ItemDataType.Number
                && double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                typed = number;
            }
            else if (type == ItemDataType.DateTime && !string.IsNullOrWhiteSpace(value))
            {
                var date = NRosa.Core.Model.Utils.DateHelper.ParseDateTime(value.Trim(), dateFormat);
                if (date.HasValue)
                {
                    typed = date.Value;
                }
            }

            SetVariable(name, typed);
        }

        /// <summary>
        /// Reloads the values that change outside the form: TZOFFSET (minutes east of UTC), the
        /// organisation (orgname, orgid, ORGMETA-key), the signed-in user (userexternalid,
        /// useremail, userfirstname, userlastname, deviceid, userid, USERMETA-key, USERGROUP-key
        /// and USERGROUP-name for each group) and the saved global values (GLOBAL-key). Keys are
        /// the ones GLOBALVAL, ORGMETA, USERMETA and USERINGROUP look up.
        /// </summary>
        public void RefreshGlobalValues()
        {
            BuiltInValues["TZOFFSET"] = TimeZoneOffset();

            var reloadedPrefixes = new[] { "GLOBAL-", "USERGROUP-", "USERMETA-", "ORGMETA-" };
            foreach (var key in BuiltInValues.Keys.Where(k => reloadedPrefixes.Any(p => k.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList())
            {
                BuiltInValues.Remove(key);
            }

            var provider = AppConfig.Provider;
            if (provider != null)
            {
                BuiltInValues["orgname"] = provider.Name;
                BuiltInValues["orgid"] = provider.Id.ToString();
                if (provider.MetaData != null)
                {
                    foreach (var md in provider.MetaData)
                    {
                        BuiltInValues["orgmeta-" + md.Key] = md.Val;
                    }
                }
            }

            var user = AppConfig.User;
            if (user != null)
            {
                BuiltInValues["userexternalid"] = user.UserExternalIdPlain;
                BuiltInValues["useremail"] = user.EmailAddress;
                BuiltInValues["userfirstname"] = user.FirstName;
                BuiltInValues["userlastname"] = user.LastName;
                BuiltInValues["deviceid"] = user.DeviceIdPlain.ToString("N");
                BuiltInValues["userid"] = user.Id.ToString();
                if (user.MetaData != null)
                {
                    foreach (var md in user.MetaData)
                    {
                        BuiltInValues["usermeta-" + md.Key] = md.Val;
                    }
                }

                if (user.UserGroups != null)
                {
                    foreach (var group in user.UserGroups)
                    {
                        if (!string.IsNullOrEmpty(group.Key))
                            BuiltInValues["USERGROUP-" + group.Key] = group.Val;
                        if (!string.IsNullOrEmpty(group.Val))
                            BuiltInValues["USERGROUP-" + group.Val] = group.Val;
                    }
                }
            }

            var globals = AppConfig.GlobalValues;
            if (globals != null)
            {
                foreach (var g in globals)
                {
                    BuiltInValues["GLOBAL-" + g.Key] = g.Value;
                }
            }
        }

        private static string TimeZoneOffset()
        {
            return TimeZoneInfo.Local.GetTimeZoneOffsetMinutes().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts holding hot data for a data name, dropping what was held before.
        /// </summary>
        public static void InitHotData(string dataName)
        {
            lock (_hotDataLock)
            {
                HotDataFor = dataName;
                _hotData.Clear();
            }

            AppConfig.Recorder?.RecordHotDataCall(HotDataCallInfo.Init(dataName));
        }

        public static void SetHotData(HotDataType type, object value)
        {
            lock (_hotDataLock)
            {
                _hotData[type] = value;
            }

            AppConfig.Recorder?.RecordHotDataCall(HotDataCallInfo.Set(type, value));
        }

        public static bool HasHotData(HotDataType type)
        {
            lock (_hotDataLock)
            {
                return _hotData.TryGetValue(type, out var value) && value != null;
            }
        }

        /// <summary>
        /// The value held for the type, or null.
        /// </summary>
        public static object GetHotData(HotDataType type)
        {
            lock (_hotDataLock)
            {
                return _hotData.TryGetValue(type, out var value) ? value : null;
            }
        }

        public static void ClearHotData()
        {
            lock (_hotDataLock)
            {
                HotDataFor = null;
                _hotData.Clear();
            }
        }
    }
}
