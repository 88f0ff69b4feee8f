/*
 * Turns an XForm document into a FormDef in one Parse call, and separately (through the static
 * RestoreDataModel and RestoreNode) turns saved answer XML into a FormInstance. Parse runs its
 * steps in a fixed order because each one fills instance fields that later ones read. Itext comes
 * first, collecting output expressions and per-id texts. Repeat paths are then collected from the
 * body so that BuildNode can mark repeats and make templates. Binds record ids, attributes and
 * types on the built nodes, and controls merge those attributes. Data sources, typed defaults and
 * triggerable finalization come last, once every question and type exists.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using NRosa.Core.Model;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services.Locale;
using NRosa.Model.Xform;
using NRosa.Xform.Util;
using NRosa.Xpath;
using Synotec.Common;
using Synotec.Common.Utils;

namespace NRosa.Xform.Parse
{
    /// <summary>
    /// Reads an XForm (h:html with the model in h:head and the controls in h:body) into a FormDef:
    /// the main instance (repeats get a template, from jr:template or from their first instance),
    /// the binds (types, constant states, constraints, preloads; expressions become triggerables),
    /// the texts (itext, with &lt;output&gt; as ${n}), the submission and the body tree. Elements
    /// are matched by local name. The attributes of a control, of its instance node and of its
    /// bind are kept in the element's Attributes; select1/select with an "slistid" get their
    /// stored list or formula data source.
    /// </summary>
    public class XFormParser
    {
        /// <summary>
        /// Finds the ${n} placeholders that ParseText writes for output elements; group 1 is the
        /// decimal n, which AddTextRefresh uses as an index into _outputs, so "${2}" gives 2.
        /// </summary>
        private static readonly Regex OutputPlaceholderRegex = new Regex(@"\$\{(\d+)\}", RegexOptions.Compiled);
        /// <summary>
        /// Finds {{ name }} placeholders; the lazy group leaves out surrounding spaces and cannot
        /// hold braces or parentheses, so "{{ age }}" gives "age" while "{{ f(x) }}" does not match
        /// at all.
        /// </summary>
        private static readonly Regex DataNamePlaceholderRegex = new Regex(@"{{\s*([^{}\(\)]+?)\s*}}", RegexOptions.Compiled);

        private readonly XDocument _doc;
        private readonly Dictionary<string, IDataSource> _sources;
        /// <summary>
        /// Absolute paths of body repeats, such as "/data/r"; they are filled before the instance
        /// is built so that BuildNode can mark nodes repeatable and give them templates.
        /// </summary>
        private readonly HashSet<string> _repeatPaths = new HashSet<string>();
        /// <summary>
        /// Bind id to resolved path, filled by ParseBind; ParseSubmission and ParseQuestion use it
        /// when an element names a bind instead of a ref, which works because every bind is parsed
        /// before them.
        /// </summary>
        private readonly Dictionary<string, string> _bindPathsById = new Dictionary<string, string>();
        /// <summary>
        /// Per path, the bind attributes that have no dedicated handling, with case-insensitive
        /// keys; a second bind on the same path adds to this dictionary and overwrites keys it
        /// shares.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _bindAttributes = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// The first XML element built for each path; for a repeat that is the template or the
        /// first instance, whichever BuildNode reached first, and MergeAttributes reads its
        /// attributes for the matching control.
        /// </summary>
        private readonly Dictionary<string, XElement> _instanceNodes = new Dictionary<string, XElement>();
        /// <summary>
        /// Raw text of each leaf node, templates included, kept untyped until TypeDefaultValues
        /// runs after binds and controls have set the data types.
        /// </summary>
        private readonly Dictionary<TreeElement, string> _defaultTexts = new Dictionary<TreeElement, string>();
        /// <summary>
        /// Itext id to the content of every value under it, across all languages and all forms, so
        /// AddTextRefresh can search every variant of a label for placeholders.
        /// </summary>
        private readonly Dictionary<string, List<string>> _itextById = new Dictionary<string, List<string>>();
        /// <summary>
        /// Output expressions in the order ParseText met them; AddTextRefresh reads entry n for the
        /// placeholder ${n}.
        /// </summary>
        private readonly List<string> _outputs = new List<string>();
        private FormDef _form;
        private TreeElement _root;
        private string _rootPath;
        /// <summary>
        /// Last id handed out; groups and questions get 1, 2, 3… in body order, because each id is
        /// taken with ++ before use, while the form itself is 0.
        /// </summary>
        private int _nextId;

        public XFormParser(XDocument doc, Dictionary<string, IDataSource> sources)
        {
            _doc = doc;
            _sources = sources;
        }

        public FormDef Parse()
        {
            // A document with no root element at all is rejected before anything is built.
            XElement html = _doc.Root ?? throw new XFormParseException("The form definition is empty");
            // The head may be missing; Child accepts null, so the title then stays null.
            XElement head = Child(html, "head");
            // The model is searched anywhere below the root, and the first one in document order
            // is used.
            XElement model = html.Descendants().FirstOrDefault(e => e.Name.LocalName == "model")
                ?? throw new XFormParseException("The form definition has no model");
            XElement body = html.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");

            _form = new FormDef { ID = 0 };
            _form.Title = Child(head, "title")?.Value.Trim();
            if (_sources != null)
            {
                // Stored lists are copied into the form by key; AssignDataSources still looks in
                // _sources directly when matching "slistid" values.
                foreach (var source in _sources)
                {
                    _form.DataSources[source.Key] = source.Value;
                }
            }

            // Runs before the instance and the controls, since ParseText needs _form for
            // AddOutputFragment and AddTextRefresh later needs _itextById filled.
            ParseItext(model);

            // Picks an instance without an id when there is one; OrderBy is stable, so among
            // several the first in document order wins, and when every instance has an id the
            // first of them is used. Example: instance id="a", then instance → the second.
            XElement instance = model.Elements().Where(e => e.Name.LocalName == "instance")
                .OrderBy(e => e.Attribute("id") == null ? 0 : 1).FirstOrDefault();
            // The main instance's first child element is the data root; its name gives _rootPath,
            // so a root "data" gives "/data".
            XElement data = instance?.Elements().FirstOrDefault()
                ?? throw new XFormParseException("The form definition has no main instance");
            _rootPath = "/" + data.Name.LocalName;
            if (body != null)
            {
                // Must run before BuildNode, which consults _repeatPaths to make templates.
                CollectRepeatPaths(body, _rootPath);
            }
            _root = BuildNode(data, _rootPath, 0);
            _form.Instance = new FormInstance(_root);
            _form.Instance.SetFormDef(_form);
            // Attributes of html, body and data root, with later elements overwriting the same
            // name; a missing body is skipped.
            _form.Attributes = FormAttributes(html, body, data);

            // Descendants, so nested binds count too, in document order; binds must come before
            // controls because controls resolve bind ids and merge bind attributes.
            foreach (XElement bind in model.Descendants().Where(e => e.Name.LocalName == "bind"))
            {
                ParseBind(bind);
            }
            // Only the first submission element is read.
            XElement submission = model.Elements().FirstOrDefault(e => e.Name.LocalName == "submission");
            if (submission != null)
            {
                ParseSubmission(submission);
            }
            if (body != null)
            {
                ParseControls(body, _form, _rootPath);
            }
            // After the controls, because it walks the question tree they built.
            AssignDataSources();
            // Last among the node steps because data types come from binds and SetControlDataType,
            // and TypeDefaultValues looks up the question for each leaf.
            TypeDefaultValues(_root);
            _form.SetEvaluationContext(new EvaluationContext(_root.GetRef()));
            _form.FinalizeTriggerables();
            return _form;
        }

        #region Instance

        /// <summary>
        /// Reads a saved instance (or the main instance of a whole XForm) into a FormInstance. The
        /// leaves hold their text (StringData; empty text gives no value): the form's own
        /// instance gives them their types when they are copied in (TreeElement.Populate,
        /// FormDef.Initialize). Repeat templates (jr:template) are left out.
        /// </summary>
        public static FormInstance RestoreDataModel(string xml, Type restorableType)
        {
            XDocument doc;
            try
            {
                // Whitespace is preserved, so a leaf's text is stored as written.
                doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException e)
            {
                // Malformed XML is reported as a parse error that carries the original exception.
                throw new XFormParseException("The saved answers are not valid XML: " + e.Message, e);
            }
            XElement data = doc.Root ?? throw new XFormParseException("The saved answers are empty");
            // Given a whole form, the first instance in document order is used, unlike Parse,
            // which prefers one without an id.
            if (data.Name.LocalName == "html")
            {
                data = data.Descendants().FirstOrDefault(e => e.Name.LocalName == "instance")?.Elements().FirstOrDefault()
                    ?? throw new XFormParseException("The form definition has no main instance");
            }
            return new FormInstance(RestoreNode(data, 0));
        }

        /// <summary>
        /// Multiplicity counts same-named siblings in order: children item, note, item get 0, 0 and
        /// 1.
        /// </summary>
        private static TreeElement RestoreNode(XElement x, int mult)
        {
            var node = new TreeElement(x.Name.LocalName) { Multiplicity = mult };
            CopyAttributes(x, node);
            var counts = new Dictionary<string, int>();
            bool hasChildren = false;
            foreach (XElement child in x.Elements())
            {
                hasChildren = true;
                // A template child is neither restored nor counted, but it still marks the element
                // as having children, so such an element gets no value.
                if (child.Attribute(XFormUtils.JrTemplateXName) != null)
                {
                    continue;
                }
                string name = child.Name.LocalName;
                counts.TryGetValue(name, out int count);
                counts[name] = count + 1;
                AddChild(node, RestoreNode(child, count));
            }
            // Only elements without child elements carry a value.
            if (!hasChildren)
            {
                string text = x.Value;
                // Empty text gives no value at all; other text, whitespace included, is parsed
                // with the null data type.
                node.SetValue(text.Length == 0 ? null : XFormAnswerDataParser.GetAnswerData(text, Constants.DATATYPE_NULL), false);
            }
            return node;
        }

        /// <summary>
        /// The paths of every repeat of the body.
        /// </summary>
        private void CollectRepeatPaths(XElement container, string contextPath)
        {
            // Only group and repeat elements are descended; questions cannot contain repeats here.
            foreach (XElement e in container.Elements())
            {
                string name = e.Name.LocalName;
                if (name == "group")
                {
                    string r = RefOf(e, "ref");
                    // A group with no ref, or with a ref that does not resolve, keeps the context
                    // of its parent.
                    CollectRepeatPaths(e, r == null ? contextPath : RefUtils.ResolvePath(r, contextPath) ?? contextPath);
                }
                else if (name == "repeat")
                {
                    // A repeat's nodeset is preferred to its ref; a repeat whose path does not
                    // resolve is skipped together with any repeats inside it.
                    string path = RefUtils.ResolvePath(RefOf(e, "nodeset") ?? RefOf(e, "ref"), contextPath);
                    if (path != null)
                    {
                        _repeatPaths.Add(path);
                        CollectRepeatPaths(e, path);
                    }
                }
            }
        }

        /// <summary>
        /// One instance node and its children. A repeated child gets a template (mult -2): the one
        /// marked jr:template, else a copy of the first instance, which stays an instance too.
        /// </summary>
        private TreeElement BuildNode(XElement x, string path, int mult)
        {
            var node = new TreeElement(x.Name.LocalName) { Multiplicity = mult };
            // Every node on a repeat path is marked, templates and instances alike.
            if (_repeatPaths.Contains(path))
            {
                node.Repeatable = true;
            }
            CopyAttributes(x, node);
            // Keeps the first element per path, so later repeat instances never replace it.
            if (!_instanceNodes.ContainsKey(path))
            {
                _instanceNodes[path] = x;
            }
            List<XElement> children = x.Elements().ToList();
            // A leaf is an element without child elements; its text waits in _defaultTexts for its
            // type.
            if (children.Count == 0)
            {
                _defaultTexts[node] = x.Value;
                return node;
            }
            var counts = new Dictionary<string, int>();
            // Names that have an explicit jr:template child anywhere among the siblings; these get
            // no copied template.
            var templated = new HashSet<string>(children.Where(c => c.Attribute(XFormUtils.JrTemplateXName) != null).Select(c => c.Name.LocalName));
            foreach (XElement child in children)
            {
                string name = child.Name.LocalName;
                string childPath = path + "/" + name;
                bool isTemplate = child.Attribute(XFormUtils.JrTemplateXName) != null;
                if (isTemplate)
                {
                    // An explicit template gets the template multiplicity and is not counted, so
                    // instances are numbered from 0 wherever the template stands.
                    AddChild(node, BuildNode(child, childPath, RefUtils.Template));
                    continue;
                }
                counts.TryGetValue(name, out int count);
                // Example: two r children of /data, with /data/r a repeat and no jr:template. The
                // first r is built twice, once as the template and once as instance 0, and the
                // second becomes instance 1.
                if (count == 0 && _repeatPaths.Contains(childPath) && !templated.Contains(name))
                {
                    AddChild(node, BuildNode(child, childPath, RefUtils.Template));
                }
                counts[name] = count + 1;
                AddChild(node, BuildNode(child, childPath, count));
            }
            return node;
        }

        private static void AddChild(TreeElement parent, TreeElement child)
        {
            // Sets both links: the child's Parent and the parent's list of children.
            child.Parent = parent;
            parent.AddChild(child);
        }

        private static void CopyAttributes(XElement x, TreeElement node)
        {
            foreach (XAttribute a in x.Attributes())
            {
                // Namespace declarations and jr:template are dropped; every other attribute is
                // stored by local name without its namespace, so two attributes with the same
                // local name collide and the last one wins.
                if (a.IsNamespaceDeclaration || a.Name == XFormUtils.JrTemplateXName)
                {
                    continue;
                }
                node.SetAttribute(null, a.Name.LocalName, a.Value);
            }
        }

        /// <summary>
        /// Default values in the instance become answers of their node's type.
        /// </summary>
        private void TypeDefaultValues(TreeElement node)
        {
            // Only leaves recorded by BuildNode have text; nodes built elsewhere are visited but
            // left alone.
            if (_defaultTexts.TryGetValue(node, out string text))
            {
                string trimmed = text.Trim();
                // Blank or whitespace-only text gives no answer.
                if (trimmed.Length > 0)
                {
                    // The question may be absent, in which case null is passed on.
                    QuestionDef q = FormDef.FindQuestionByRef(node.GetRef(), _form, false);
                    // Types whose code is at or below DATATYPE_TEXT keep the text as written,
                    // while others get it trimmed, so " 5 " for an integer is parsed as "5".
                    node.SetValue(XFormAnswerDataParser.GetAnswerData(node.DataType <= Constants.DATATYPE_TEXT ? text : trimmed, node.DataType, q), false);
                }
                // A leaf has no children to visit.
                return;
            }
            for (int i = 0; i < node.GetNumChildren(); i++)
            {
                TreeElement child = node.GetChildAt(i);
                if (child != null)
                {
                    TypeDefaultValues(child);
                }
            }
        }

        /// <summary>
        /// Every node of the path, templates included.
        /// </summary>
        private List<TreeElement> MatchNodes(string path)
        {
            var result = new List<TreeElement>();
            // Each segment is compared as a literal name with no predicates, so "/data/r/q"
            // matches every q under every r, templates included, and "/data/r[1]/q" matches
            // nothing.
            string[] names = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // A path whose first segment is not the root's name matches nothing.
            if (names.Length == 0 || names[0] != _root.Name)
            {
                return result;
            }
            var level = new List<TreeElement> { _root };
            for (int i = 1; i < names.Length; i++)
            {
                var next = new List<TreeElement>();
                foreach (TreeElement node in level)
                {
                    for (int j = 0; j < node.GetNumChildren(); j++)
                    {
                        TreeElement child = node.GetChildAt(j);
                        if (child.Name == names[i])
                        {
                            next.Add(child);
                        }
                    }
                }
                level = next;
            }
            result.AddRange(level);
            return result;
        }

        #endregion

        #region Model

        private void ParseItext(XElement model)
        {
            // Only the first itext element is read.
            XElement itext = model.Elements().FirstOrDefault(e => e.Name.LocalName == "itext");
            if (itext == null)
            {
                return;
            }
            var localizer = new Localizer();
            string defaultLocale = null;
            string firstLocale = null;
            var stored = new HashSet<string>();
            foreach (XElement translation in itext.Elements().Where(e => e.Name.LocalName == "translation"))
            {
                string lang = translation.Attribute("lang")?.Value;
                if (string.IsNullOrEmpty(lang))
                {
                    // Every translation must name its language.
                    throw new XFormParseException("An itext translation has no lang");
                }
                localizer.AddAvailableLocale(lang);
                // The first language serves as default when no translation carries a default
                // attribute.
                firstLocale = firstLocale ?? lang;
                if (translation.Attribute("default") != null)
                {
                    // If several translations carry default, the last of them wins.
                    defaultLocale = lang;
                }
                foreach (XElement text in translation.Elements().Where(e => e.Name.LocalName == "text"))
                {
                    string id = text.Attribute("id")?.Value;
                    if (string.IsNullOrEmpty(id))
                    {
                        // A text without an id is skipped silently.
                        continue;
                    }
                    foreach (XElement value in text.Elements().Where(e => e.Name.LocalName == "value"))
                    {
                        string form = value.Attribute("form")?.Value;
                        // A value with a form is stored as "id;form", so form="long" on "q1" gives
                        // "q1;long".
                        string textId = string.IsNullOrEmpty(form) ? id : id + ";" + form;
                        // The first value for a language and text id wins; later duplicates are
                        // skipped before ParseText, so they add no output fragments.
                        if (!stored.Add(lang + "\n" + textId))
                        {
                            continue;
                        }
                        string content = ParseText(value);
                        localizer.SetLocaleText(lang, textId, content);
                        // Stored under the bare id, so all languages and forms of "q1" end up in
                        // one list.
                        if (!_itextById.TryGetValue(id, out List<string> all))
                        {
                            all = new List<string>();
                            _itextById[id] = all;
                        }
                        all.Add(content);
                    }
                }
            }
            // An itext with no translations leaves the form without a localizer.
            if (firstLocale == null)
            {
                return;
            }
            localizer.SetDefaultLocale(defaultLocale ?? firstLocale);
            localizer.SetLocale(defaultLocale ?? firstLocale);
            _form.SetLocalizer(localizer);
        }

        /// <summary>
        /// The text of a label, hint or itext value, each &lt;output value="..."/&gt; becoming ${n}.
        /// </summary>
        private string ParseText(XElement e)
        {
            var sb = new StringBuilder();
            // Child nodes are read in order; text is appended as written and only the whole result
            // is trimmed.
            foreach (XNode n in e.Nodes())
            {
                if (n is XText t)
                {
                    sb.Append(t.Value);
                }
                else if (n is XElement child)
                {
                    if (child.Name.LocalName == "output")
                    {
                        // The value attribute is preferred to ref; an output with neither, or a
                        // blank one, adds nothing, not even a placeholder.
                        string expr = child.Attribute("value")?.Value ?? child.Attribute("ref")?.Value;
                        if (!string.IsNullOrWhiteSpace(expr))
                        {
                            _outputs.Add(expr);
                            // Example: "Hi <output value='/data/name'/>!" becomes "Hi ${n}!",
                            // where n is the number AddOutputFragment returns.
                            sb.Append("${").Append(_form.AddOutputFragment(expr)).Append('}');
                        }
                    }
                    else
                    {
                        // Any other element adds only its text, with the markup dropped.
                        sb.Append(child.Value);
                    }
                }
            }
            return sb.ToString().Trim();
        }

        private void ParseBind(XElement bind)
        {
            // A bind without nodeset or ref is ignored entirely, so even its id is not recorded.
            string nodeset = bind.Attribute("nodeset")?.Value ?? bind.Attribute("ref")?.Value;
            if (string.IsNullOrWhiteSpace(nodeset))
            {
                return;
            }
            // Relative nodesets resolve against the root path, so "age" gives "/data/age".
            string path = RefUtils.ResolvePath(nodeset, _rootPath)
                ?? throw new XFormParseException("A bind has an invalid nodeset: " + nodeset);
            TreeReference r = RefUtils.FromPath(path, null);
            // The last name in the path, such as "age", which error messages use as the field
            // name.
            string field = r.GetNameLast();
            string id = bind.Attribute("id")?.Value;
            if (!string.IsNullOrEmpty(id))
            {
                // A later bind with the same id replaces the path.
                _bindPathsById[id] = path;
            }

            var binding = new DataBinding(r);
            var extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string constraint = null, constraintMsg = null;
            foreach (XAttribute a in bind.Attributes())
            {
                if (a.IsNamespaceDeclaration)
                {
                    continue;
                }
                string value = a.Value;
                // Matched by local name, so prefixed attributes such as jr:preload land in the
                // same cases.
                switch (a.Name.LocalName)
                {
                    case "nodeset":
                    case "ref":
                    case "id":
                        break;
                    case "type":
                        binding.DataType = MapType(value);
                        break;
                    case "required":
                        // A constant such as "true()" is stored on the binding; an expression
                        // gives null here and becomes a Condition instead.
                        binding.Required = ParseStateExpression(value, ConditionAction.Required, r, field);
                        break;
                    case "readonly":
                        binding.ReadOnly = ParseStateExpression(value, ConditionAction.ReadOnly, r, field);
                        break;
                    case "relevant":
                        binding.Relevant = ParseStateExpression(value, ConditionAction.Relevant, r, field);
                        break;
                    case "constraint":
                        constraint = value;
                        break;
                    case "calculate":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // A non-blank calculate becomes a Recalculate triggerable; a blank one
                            // is dropped.
                            _form.AddTriggerable(new Recalculate(Conditional(value, "calculate", field), r, r));
                        }
                        break;
                    case "preload":
                        binding.PreloadHandler = value;
                        break;
                    case "preloadParams":
                        binding.PreloadParams = value;
                        break;
                    default:
                        // constraintMsg is also kept in extra, so it reaches the control's merged
                        // attributes as well.
                        if (a.Name.LocalName == "constraintMsg")
                        {
                            constraintMsg = value;
                        }
                        extra[a.Name.LocalName] = value;
                        break;
                }
            }
            if (!string.IsNullOrWhiteSpace(constraint))
            {
                // An itext reference passes only the text id; plain text passes only the message,
                // never both.
                string msgTextId = ItextRef(constraintMsg);
                binding.Constraint = new Constraint(Conditional(constraint, "constraint", field), constraint, msgTextId == null ? constraintMsg : null, msgTextId);
            }
            // The first bind on a path stores its dictionary, even an empty one, and later binds
            // merge into it.
            if (!_bindAttributes.TryGetValue(path, out Dictionary<string, string> attrs))
            {
                _bindAttributes[path] = extra;
            }
            else
            {
                foreach (var kv in extra)
                {
                    attrs[kv.Key] = kv.Value;
                }
            }
            // The binding that AddBinding returns is the one applied, to every node on the path
            // including templates.
            binding = _form.AddBinding(binding);
            foreach (TreeElement node in MatchNodes(path))
            {
                binding.ApplyTo(node);
            }
        }

        /// <summary>
        /// A constant required/readonly/relevant value, or null after registering the condition
        /// that decides it.
        /// </summary>
        private bool? ParseStateExpression(string value, ConditionAction action, TreeReference r, string field)
        {
            // Constants need no triggerable; only real expressions register a Condition.
            bool? constant = ConstantBool(value);
            if (constant.HasValue)
            {
                return constant;
            }
            // The action's lowercased name labels errors, so a relevant bind fails as "Invalid
            // relevant formula…".
            var condition = new Core.Model.Condition.Condition(Conditional(value, action.ToString().ToLowerInvariant(), field), action, r);
            condition.AddTarget(r);
            _form.AddTriggerable(condition);
            return null;
        }

        private static bool? ConstantBool(string value)
        {
            // Case-insensitive after trimming: "True()" is true, while null, empty, "0" and
            // "false" are all false; anything else, such as "/data/x = 1", is an expression and
            // gives null.
            string v = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (v == "true()" || v == "true" || v == "1")
            {
                return true;
            }
            if (v == "false()" || v == "false" || v == "0" || v.Length == 0)
            {
                return false;
            }
            return null;
        }

        private static XPathConditional Conditional(string expr, string what, string field)
        {
            // Any failure while building the expression becomes an XFormParseException naming the
            // kind of formula, the field and the expression.
            try
            {
                return new XPathConditional(expr);
            }
            catch (Exception e)
            {
                throw new XFormParseException("Invalid " + what + " formula in field '" + field + "': " + expr + " (" + e.Message + ")", e);
            }
        }

        /// <summary>
        /// XML Schema type of a bind to a data type code; unknown types are text.
        /// </summary>
        private static int MapType(string type)
        {
            // A prefix is dropped and case ignored, so "xsd:dateTime" becomes "datetime" and maps
            // to DATATYPE_DATE_TIME; "string", empty or unknown types become text.
            string t = (type ?? string.Empty).Trim();
            int colon = t.IndexOf(':');
            if (colon >= 0)
            {
                t = t.Substring(colon + 1);
            }
            switch (t.ToLowerInvariant())
            {
                case "int":
                case "integer":
                case "short":
                    return Constants.DATATYPE_INTEGER;
                case "long":
                    return Constants.DATATYPE_LONG;
                case "decimal":
                case "double":
                case "float":
                    return Constants.DATATYPE_DECIMAL;
                case "date":
                    return Constants.DATATYPE_DATE;
                case "time":
                    return Constants.DATATYPE_TIME;
                case "datetime":
                    return Constants.DATATYPE_DATE_TIME;
                case "select1":
                    return Constants.DATATYPE_CHOICE;
                case "select":
                    return Constants.DATATYPE_CHOICE_LIST;
                case "boolean":
                    return Constants.DATATYPE_BOOLEAN;
                case "geopoint":
                    return Constants.DATATYPE_GEOPOINT;
                case "barcode":
                    return Constants.DATATYPE_BARCODE;
                case "binary":
                    return Constants.DATATYPE_BINARY;
                default:
                    return Constants.DATATYPE_TEXT;
            }
        }

        private void ParseSubmission(XElement submission)
        {
            // The ref attribute wins; otherwise a known bind id supplies the path, and an unknown
            // one leaves the whole instance.
            string r = submission.Attribute("ref")?.Value;
            string bindId = submission.Attribute("bind")?.Value;
            if (r == null && bindId != null && _bindPathsById.TryGetValue(bindId, out string bindPath))
            {
                r = bindPath;
            }
            var attributes = new Dictionary<string, string>();
            // Every attribute except namespace declarations is kept by local name for the
            // submission profile.
            foreach (XAttribute a in submission.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                attributes[a.Name.LocalName] = a.Value;
            }
            // A blank or missing reference becomes "/", whose TreeRef is null, so the whole
            // instance is submitted.
            _form.SetSubmissionProfile(new SubmissionProfile(new XPathReference(string.IsNullOrWhiteSpace(r) ? "/" : r),
                submission.Attribute("method")?.Value, submission.Attribute("action")?.Value,
                submission.Attribute("mediatype")?.Value, attributes));
        }

        #endregion

        #region Body

        private void ParseControls(XElement container, FormElementBase parent, string contextPath)
        {
            // Elements not listed below, such as hint, item and a container's own label, are not
            // controls and are skipped here.
            foreach (XElement e in container.Elements())
            {
                switch (e.Name.LocalName)
                {
                    case "group":
                        ParseGroup(e, parent, contextPath, false);
                        break;
                    case "repeat":
                        ParseGroup(e, parent, contextPath, true);
                        break;
                    case "input":
                    case "secret":
                    case "textarea":
                    case "range":
                        ParseQuestion(e, parent, contextPath, Constants.CONTROL_INPUT);
                        break;
                    case "select1":
                        ParseQuestion(e, parent, contextPath, Constants.CONTROL_SELECT_ONE);
                        break;
                    case "select":
                        ParseQuestion(e, parent, contextPath, Constants.CONTROL_SELECT_MULTI);
                        break;
                    case "upload":
                        ParseQuestion(e, parent, contextPath, UploadControlType(e.Attribute("mediatype")?.Value));
                        break;
                    case "trigger":
                        ParseQuestion(e, parent, contextPath, Constants.CONTROL_TRIGGER);
                        break;
                    case "label":
                        // a label with its own node is a label-only control (section, table or
                        // gallery header); a label without one belongs to the container
                        if (RefOf(e, "ref") != null || RefOf(e, "bind") != null)
                        {
                            // The label element itself becomes the control, and ParseLabel then
                            // reads it as its own label.
                            ParseQuestion(e, parent, contextPath, Constants.CONTROL_LABEL);
                        }
                        break;
                }
            }
        }

        private static int UploadControlType(string mediaType)
        {
            string m = (mediaType ?? string.Empty).Trim().ToLowerInvariant();
            if (m.StartsWith("image"))
            {
                return Constants.CONTROL_IMAGE_CHOOSE;
            }
            if (m.StartsWith("audio"))
            {
                return Constants.CONTROL_AUDIO_CAPTURE;
            }
            if (m.StartsWith("video"))
            {
                return Constants.CONTROL_VIDEO_CAPTURE;
            }
            return Constants.CONTROL_FILE_CAPTURE;
        }

        private void ParseGroup(XElement e, FormElementBase parent, string contextPath, bool repeat)
        {
            // A repeat prefers nodeset, while a group only uses ref.
            string r = repeat ? (RefOf(e, "nodeset") ?? RefOf(e, "ref")) : RefOf(e, "ref");
            string path = r == null ? contextPath : RefUtils.ResolvePath(r, contextPath);
            // A repeat must name its node; a group without ref simply takes its parent's context.
            if (path == null || (repeat && r == null))
            {
                throw new XFormParseException("A " + e.Name.LocalName + " has an invalid reference: " + (r ?? "(none)"));
            }
            // a plain group around a repeat, with the repeat's own ref, stands for the node holding
            // the repeat (its instances come and go)
            string bindPath = !repeat && r != null && _repeatPaths.Contains(path) ? contextPath : path;
            // For a group around a repeat with the same ref, the group binds to the context path
            // while its children still use the repeat path as their context.
            var group = new GroupDef { ID = ++_nextId, Bind = MakeBind(bindPath) };
            group.AppearanceAttr = e.Attribute("appearance")?.Value;
            // A null appearance makes the lifted comparison false, so such a group is not a page;
            // "Field-List" counts because case is ignored.
            group.IsPage = group.AppearanceAttr?.IndexOf("field-list", StringComparison.OrdinalIgnoreCase) >= 0;
            // A group without a ref gets only its own element's attributes, not those of the node
            // around it.
            group.Attributes = MergeAttributes(r == null ? null : path, e);
            if (repeat)
            {
                group.SetRepeat(true);
                string count = e.Attribute(XName.Get("count", XFormUtils.JavaRosaNamespace))?.Value;
                if (!string.IsNullOrWhiteSpace(count))
                {
                    // jr:count resolves against the parent's context, not the repeat's path, and
                    // must resolve to a field.
                    string countPath = RefUtils.ResolvePath(count, contextPath)
                        ?? throw new XFormParseException("The jr:count of repeat '" + group.Bind.TreeRef.GetNameLast() + "' is not a field: " + count);
                    group.SetCountReference(RefUtils.FromPath(countPath, null));
                }
                bool noAddRemove = ConstantBool(e.Attribute(XName.Get("noAddRemove", XFormUtils.JavaRosaNamespace))?.Value) == true;
                // Rows cannot be deleted when noAddRemove is true or when a count decides the
                // number of rows.
                group.DontAllowRepeatDelete = noAddRemove || group.GetCountReference() != null;
            }
            ParseLabel(e, group);
            parent.AddChild(group);
            // Children are parsed with the group's path as their context.
            ParseControls(e, group, path);
        }

        private void ParseQuestion(XElement e, FormElementBase parent, string contextPath, int controlType)
        {
            // Ref is preferred to nodeset, with a bind id as fallback; a control with no
            // reference, or with an unknown bind id, is skipped without error.
            string r = RefOf(e, "ref") ?? RefOf(e, "nodeset");
            string bindId = e.Attribute("bind")?.Value;
            if (r == null && bindId != null && _bindPathsById.TryGetValue(bindId, out string bindPath))
            {
                r = bindPath;
            }
            if (r == null)
            {
                return;
            }
            // A reference that does not resolve is an error, unlike a missing one.
            string path = RefUtils.ResolvePath(r, contextPath)
                ?? throw new XFormParseException("A " + e.Name.LocalName + " has an invalid reference: " + r);
            var q = new QuestionDef(++_nextId, controlType) { Bind = MakeBind(path) };
            q.AppearanceAttr = e.Attribute("appearance")?.Value;
            q.Attributes = MergeAttributes(path, e);
            ParseLabel(e, q);
            XElement hint = Child(e, "hint");
            if (hint != null)
            {
                // An itext reference gives the hint a text id; otherwise its inner text is used.
                q.HelpTextID = ItextRef(hint.Attribute("ref")?.Value);
                if (q.HelpTextID == null)
                {
                    q.HelpInnerText = ParseText(hint);
                }
            }
            foreach (XElement item in e.Elements().Where(x => x.Name.LocalName == "item"))
            {
                XElement label = Child(item, "label");
                string textId = ItextRef(label?.Attribute("ref")?.Value);
                // For an itext label, the text is looked up when the form is parsed; otherwise the
                // inline label is read, and an item with no label gets null.
                string labelText = textId != null ? _form.GetIText(textId, null) : (label == null ? null : ParseText(label));
                // The value is trimmed, and a missing value gives null.
                q.AddSelectChoice(new SelectChoice(textId, labelText, Child(item, "value")?.Value.Trim()));
            }
            XElement itemset = Child(e, "itemset");
            if (itemset != null)
            {
                q.SetDynamicChoices(ParseItemset(itemset));
            }
            parent.AddChild(q);
            // Runs after the bind has been parsed, so a type given by the bind can take precedence
            // over the control's default.
            SetControlDataType(path, controlType);
            // Both refreshes run after the label and hint have been read, since they scan that
            // text.
            AddTextRefresh(q, q.TextID, q.LabelInnerText, FormElementStateChange.QuestionText);
            AddTextRefresh(q, q.HelpTextID, q.HelpInnerText, FormElementStateChange.HintText);
        }

        private ItemsetBinding ParseItemset(XElement itemset)
        {
            var binding = new ItemsetBinding { NodesetExpr = itemset.Attribute("nodeset")?.Value };
            binding.ValueExpr = Child(itemset, "value")?.Attribute("ref")?.Value;
            string label = Child(itemset, "label")?.Attribute("ref")?.Value;
            // "jr:itext(expr)" is unwrapped, with 9 being the length of "jr:itext(", so
            // "jr:itext(itextId)" gives "itextId" and marks the label as itext.
            if (label != null && label.Trim().StartsWith("jr:itext(") && label.Trim().EndsWith(")"))
            {
                string t = label.Trim();
                binding.LabelIsItext = true;
                binding.LabelExpr = t.Substring(9, t.Length - 10);
            }
            else
            {
                binding.LabelExpr = label;
            }
            XElement copy = Child(itemset, "copy");
            if (copy != null)
            {
                // A copy element switches the itemset to copy mode, and its ref replaces the value
                // expression.
                binding.copyMode = true;
                binding.ValueExpr = copy.Attribute("ref")?.Value;
            }
            return binding;
        }

        private void ParseLabel(XElement e, FormElementBase element)
        {
            // A label-only control is itself the label element.
            XElement label = e.Name.LocalName == "label" ? e : Child(e, "label");
            if (label == null)
            {
                return;
            }
            // An itext reference sets TextID and otherwise the inner text is used, so only one of
            // the two is set here.
            string textId = ItextRef(label.Attribute("ref")?.Value);
            if (textId != null)
            {
                element.TextID = textId;
            }
            else
            {
                element.LabelInnerText = ParseText(label);
            }
        }

        /// <summary>
        /// A question's label or hint that shows fields is drawn again when they change.
        /// </summary>
        private void AddTextRefresh(QuestionDef q, string textId, string innerText, FormElementStateChange change)
        {
            var texts = new List<string>();
            // Every language and form stored under the id is scanned, so a placeholder in any
            // translation counts.
            if (textId != null && _itextById.TryGetValue(textId, out List<string> translations))
            {
                texts.AddRange(translations);
            }
            if (innerText != null)
            {
                texts.Add(innerText);
            }
            if (texts.Count == 0)
            {
                return;
            }
            var triggers = new List<TreeReference>();
            // Each ${n} adds the triggers of output n relative to the question; an n beyond
            // _outputs is ignored and duplicates are not removed.
            foreach (Match m in OutputPlaceholderRegex.Matches(string.Join("\n", texts)))
            {
                int n = int.Parse(m.Groups[1].Value);
                if (n < _outputs.Count)
                {
                    // An unreadable output expression is reported as an output formula in the
                    // question's field.
                    triggers.AddRange(Conditional(_outputs[n], "output", q.Bind.TreeRef.GetNameLast()).GetTriggers(q.Bind.TreeRef, _form.Instance));
                }
            }
            foreach (Match m in DataNamePlaceholderRegex.Matches(string.Join("\n", texts)))
            {
                // A {{name}} placeholder is turned into a data name and looked up as a field;
                // unknown names are ignored, and a found reference is genericized before use.
                TreeReference field = _form.Instance.GetRefForDataName(FormulaUtils.EnsureDataName(m.Groups[1].Value));
                if (field != null)
                {
                    triggers.Add(field.Genericize());
                }
            }
            if (triggers.Count > 0)
            {
                // At most one TextRefresh per question and kind of change, and only when something
                // can trigger it.
                _form.AddTriggerable(new TextRefresh(q.Bind.TreeRef, change) { Triggers = triggers });
            }
        }

        /// <summary>
        /// A select answers with choices and an upload with a file name unless the bind says
        /// otherwise; any other bound question is text by default.
        /// </summary>
        private void SetControlDataType(string path, int controlType)
        {
            TreeReference r = RefUtils.FromPath(path, null);
            // A control without a bind still gets a binding, so it always has a type.
            DataBinding binding = _form.GetBinding(r) ?? _form.AddBinding(new DataBinding(r));
            int type = binding.DataType;
            switch (controlType)
            {
                case Constants.CONTROL_SELECT_ONE:
                    // A negative type means no type was set. A select1 with no bind type or with a
                    // text type becomes a choice, while one typed "int" stays an integer.
                    if (type < 0 || type == Constants.DATATYPE_TEXT)
                    {
                        type = Constants.DATATYPE_CHOICE;
                    }
                    break;
                case Constants.CONTROL_SELECT_MULTI:
                    if (type < 0 || type == Constants.DATATYPE_TEXT)
                    {
                        type = Constants.DATATYPE_CHOICE_LIST;
                    }
                    break;
                case Constants.CONTROL_IMAGE_CHOOSE:
                case Constants.CONTROL_AUDIO_CAPTURE:
                case Constants.CONTROL_VIDEO_CAPTURE:
                case Constants.CONTROL_FILE_CAPTURE:
                    // Uploads only fill an unset type, so a bind typed as text keeps text.
                    if (type < 0)
                    {
                        type = Constants.DATATYPE_BINARY;
                    }
                    break;
                default:
                    if (type < 0)
                    {
                        type = Constants.DATATYPE_TEXT;
                    }
                    break;
            }
            // The final type goes to the binding and to every node on the path, templates
            // included.
            binding.DataType = type;
            foreach (TreeElement node in MatchNodes(path))
            {
                node.DataType = type;
            }
        }

        #endregion

        #region Data sources

        /// <summary>
        /// Questions naming a list ("slistid") get it: a stored list given to the parser (and its
        /// choices), or the formula data source with that id, which gets its columns from the
        /// owner's "formulaColumns" and its questions registered.
        /// </summary>
        private void AssignDataSources()
        {
            var questions = new List<QuestionDef>();
            // Collected depth-first in body order, questions inside groups and repeats included.
            CollectQuestions(_form, questions);
            var formulaQuestions = new List<QuestionDef>();
            foreach (QuestionDef q in questions)
            {
                string id = q.GetAttributeValue("slistid");
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }
                if (FormulaDataSource.IsFormulaDataSourceId(id))
                {
                    // Formula ids are normalized through Guid.ToString(), so differently written
                    // forms of the same id share one source; a non-formula entry under that key is
                    // replaced.
                    Guid guid = Guid.Parse(id);
                    if (!_form.DataSources.TryGetValue(guid.ToString(), out IDataSource ds) || !(ds is FormulaDataSource))
                    {
                        ds = new FormulaDataSource(_form, guid);
                        _form.DataSources[guid.ToString()] = ds;
                    }
                    q.DataSource = ds;
                    formulaQuestions.Add(q);
                }
                else if (_sources != null && (_sources.TryGetValue(id, out IDataSource source)
                    || (Guid.TryParse(id, out Guid g) && _sources.TryGetValue(g.ToString(), out source))))
                {
                    // Reached when the raw id, or failing that its normalized Guid string, names a
                    // stored list given to the parser.
                    q.DataSource = source;
                    if (source?.Choices != null)
                    {
                        // Choices are copied with new indices when the question uses a non-zero
                        // value column or not the list's display column; otherwise it shares the
                        // list's own choices.
                        q.Choices = q.ValueColumn != 0 || !q.UseDSDisplayCol
                            ? SelectChoice.CopyListWithNewIndices(source.Choices, q.ValueColumn, q.DisplayColumn, q.UseDSDisplayCol)
                            : source.Choices;
                    }
                }
            }
            // Only owner questions add columns, read from their JSON "formulaColumns"; a missing
            // attribute adds none.
            foreach (QuestionDef owner in formulaQuestions.Where(q => q.IsFormulaDataSource))
            {
                var ds = (FormulaDataSource)owner.DataSource;
                foreach (Synotec.Common.ServiceModel.Screens.FormDesignDataSourceFormulaColumn column in owner.FromJsonAttribute<List<Synotec.Common.ServiceModel.Screens.FormDesignDataSourceFormulaColumn>>("formulaColumns") ?? new List<Synotec.Common.ServiceModel.Screens.FormDesignDataSourceFormulaColumn>())
                {
                    ds.AddColumn(column.Name, column.Calculate);
                }
            }
            // Registration comes after every column has been added.
            foreach (QuestionDef q in formulaQuestions)
            {
                ((FormulaDataSource)q.DataSource).RegisterQuestion(q);
            }
        }

        private static void CollectQuestions(FormElementBase parent, List<QuestionDef> questions)
        {
            // Elements without children end the recursion; every child, question or not, is
            // descended.
            if (parent.Children == null)
            {
                return;
            }
            foreach (FormElementBase child in parent.Children)
            {
                if (child is QuestionDef q)
                {
                    questions.Add(q);
                }
                CollectQuestions(child, questions);
            }
        }

        #endregion

        #region Helpers

        private static XElement Child(XElement e, string localName)
        {
            // Accepts a null parent and returns the first child with that local name, or null.
            return e?.Elements().FirstOrDefault(x => x.Name.LocalName == localName);
        }

        private static string RefOf(XElement e, string attribute)
        {
            // Trimmed value, with a blank or missing attribute giving null.
            string value = e.Attribute(attribute)?.Value;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static XPathReference MakeBind(string path)
        {
            // The constructor parses the path, throwing when it is not one, and TreeRef is then
            // replaced with RefUtils.FromPath's reference.
            return new XPathReference(path) { TreeRef = RefUtils.FromPath(path, null) };
        }

        /// <summary>
        /// The id in "jr:itext('id')", or null for anything else.
        /// </summary>
        private static string ItextRef(string text)
        {
            // Example: "jr:itext('q1')" gives "q1"; an unquoted id, mismatched quotes or any other
            // text gives null.
            string t = text?.Trim();
            if (t == null || !t.StartsWith("jr:itext(") || !t.EndsWith(")"))
            {
                return null;
            }
            string inner = t.Substring(9, t.Length - 10).Trim();
            if (inner.Length >= 2 && (inner[0] == '\'' || inner[0] == '"') && inner[inner.Length - 1] == inner[0])
            {
                return inner.Substring(1, inner.Length - 2);
            }
            return null;
        }

        /// <summary>
        /// The attributes of the bind and instance node of path (null for none) and of the body
        /// control, the control's own winning; namespace declarations are left out.
        /// </summary>
        private Dictionary<string, string> MergeAttributes(string path, XElement control)
        {
            // Bind attributes come first, then the instance node's, then the control's, each later
            // source overwriting the same name regardless of case.
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (path != null)
            {
                if (_bindAttributes.TryGetValue(path, out Dictionary<string, string> bindAttributes))
                {
                    foreach (var kv in bindAttributes)
                    {
                        attributes[kv.Key] = kv.Value;
                    }
                }
                if (_instanceNodes.TryGetValue(path, out XElement node))
                {
                    AddAttributes(attributes, node);
                }
            }
            AddAttributes(attributes, control);
            return attributes;
        }

        /// <summary>
        /// The form's attributes: those of the h:html, h:body and instance root elements.
        /// </summary>
        private static Dictionary<string, string> FormAttributes(params XElement[] elements)
        {
            // The html, body and data root are added in that order, so the data root wins a clash.
            var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement e in elements)
            {
                AddAttributes(attributes, e);
            }
            return attributes;
        }

        private static void AddAttributes(Dictionary<string, string> attributes, XElement e)
        {
            // A missing element adds nothing, and attributes are keyed by local name without
            // jr:template or namespace declarations.
            if (e == null)
            {
                return;
            }
            foreach (XAttribute a in e.Attributes())
            {
                if (!a.IsNamespaceDeclaration && a.Name != XFormUtils.JrTemplateXName)
                {
                    attributes[a.Name.LocalName] = a.Value;
                }
            }
        }

        #endregion
    }
}
