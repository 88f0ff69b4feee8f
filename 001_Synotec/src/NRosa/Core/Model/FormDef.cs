using System.Text.RegularExpressions;
using NRosa.Core.Model.Condition;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Core.Services.Locale;
using NRosa.Form.Api;
using NRosa.Xform.Parse;
using NRosa.Xform.Util;
using NRosa.Xpath;
using NRosa.Xpath.Expr;
using Synotec.Common;
using Synotec.Common.Utils;

namespace NRosa.Core.Model
{
    /// <summary>
    /// A parsed form: the tree of groups and questions, the main instance, the binds, the texts,
    /// the submission profile, the data sources and the triggerables that keep calculations,
    /// relevance, required and read-only states up to date. Every triggerable is run in one
    /// dependency order; a change to a node runs the triggerables reading it and, through the
    /// nodes those change, the ones reading those, each once.
    /// </summary>
    public class FormDef : FormElementBase
    {
        private static readonly Regex OutputPlaceholderRegex = new Regex(@"\$\{(\d+)\}", RegexOptions.Compiled);

        private readonly List<Triggerable> _triggerables = new List<Triggerable>();
        private readonly Dictionary<Triggerable, Triggerable> _triggerableSet = new Dictionary<Triggerable, Triggerable>();
        private readonly Dictionary<string, List<Triggerable>> _triggerIndex = new Dictionary<string, List<Triggerable>>();
        private readonly List<Triggerable> _anyChangeTriggerables = new List<Triggerable>();
        private readonly Dictionary<Triggerable, List<TreeReference>> _triggersOf = new Dictionary<Triggerable, List<TreeReference>>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, Condition.Condition> _relevanceByTarget = new Dictionary<string, Condition.Condition>();
        private List<Triggerable> _orderedTriggerables;

        private readonly List<DataBinding> _bindings = new List<DataBinding>();
        private readonly Dictionary<string, DataBinding> _bindingsByKey = new Dictionary<string, DataBinding>();
        private readonly List<string> _outputFragments = new List<string>();
        private readonly Dictionary<int, XPathExpression> _parsedOutputs = new Dictionary<int, XPathExpression>();
        private readonly HashSet<(object, TreeElement)> _filterObservers = new HashSet<(object, TreeElement)>();

        private Dictionary<string, QuestionDef> _questionsByKey, _questionsByName;
        private Dictionary<string, GroupDef> _groupsByKey;
        private Localizer _localizer;
        private SubmissionProfile _submissionProfile;
        private bool _initialized;

        public FormDef()
        {
            Children = new List<FormElementBase>();
            DataSources = new Dictionary<string, IDataSource>(StringComparer.OrdinalIgnoreCase);
        }

        public FormInstance Instance { get; set; }

        /// <summary>
        /// The form-wide context (built-in values, variables); every evaluation uses a child of it.
        /// </summary>
        public EvaluationContext exprEvalContext;

        /// <summary>
        /// True while saved answers are being loaded (set by the loader).
        /// </summary>
        public bool IsLoadingExistingEntry { get; set; }

        /// <summary>
        /// The h:title of the form.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Choice lists by id (GUID text): the stored lists given to the parser and the formula
        /// data sources the form defines.
        /// </summary>
        public Dictionary<string, IDataSource> DataSources { get; private set; }

        #region Definition tree and indexes

        public string GetTitle()
        {
            return Title;
        }

        public Localizer GetLocalizer()
        {
            return _localizer;
        }

        /// <summary>
        /// Sets the texts of the form; the form follows the localizer's language changes.
        /// </summary>
        public void SetLocalizer(Localizer localizer)
        {
            _localizer = localizer;
            _localizer?.RegisterLocalizable(this);
        }

        public SubmissionProfile GetSubmissionProfile()
        {
            return _submissionProfile;
        }

        public void SetSubmissionProfile(SubmissionProfile profile)
        {
            _submissionProfile = profile;
        }

        public void SetEvaluationContext(EvaluationContext ec)
        {
            exprEvalContext = ec;
        }

        /// <summary>
        /// The element an index points at; null outside the form.
        /// </summary>
        public FormElementBase GetChild(FormIndex index)
        {
            if (index == null || !index.IsInForm())
            {
                return null;
            }
            FormElementBase element = this;
            for (FormIndex walker = index; walker != null && element != null; walker = walker.GetNextLevel())
            {
                element = element.GetChild(walker.GetLocalIndex());
            }
            return element;
        }

        /// <summary>
        /// Splits an index into its levels: child positions, repeat instances (0 for non-repeats)
        /// and elements.
        /// </summary>
        public void CollapseIndex(FormIndex index, List<int> indexes, List<int> multiplicities, List<FormElementBase> elements)
        {
            if (index == null || !index.IsInForm())
            {
                return;
            }
            FormElementBase element = this;
            for (FormIndex walker = index; walker != null; walker = walker.GetNextLevel())
            {
                int i = walker.GetLocalIndex();
                element = element?.GetChild(i);
                indexes.Add(i);
                multiplicities.Add(walker.GetLocalInstanceIndex() == -1 ? 0 : walker.GetLocalInstanceIndex());
                elements.Add(element);
            }
        }

        /// <summary>
        /// The index for the given levels, each level with the instance reference of its element.
        /// </summary>
        public FormIndex BuildIndex(List<int> indexes, List<int> multiplicities, List<FormElementBase> elements)
        {
            FormIndex current = null;
            var curElements = new List<FormElementBase>(elements);
            var curMultiplicities = new List<int>(multiplicities);
            for (int i = indexes.Count - 1; i >= 0; i--)
            {
                int mult = multiplicities[i];
                if (!(elements[i] is GroupDef group && group.GetRepeat()))
                {
                    mult = -1;
                }
                current = new FormIndex(current, indexes[i], mult, GetChildInstanceRef(curElements, curMultiplicities));
                curElements.RemoveAt(curElements.Count - 1);
                curMultiplicities.RemoveAt(curMultiplicities.Count - 1);
            }
            return current;
        }

        public TreeReference GetChildInstanceRef(FormIndex index)
        {
            var indexes = new List<int>();
            var multiplicities = new List<int>();
            var elements = new List<FormElementBase>();
            CollapseIndex(index, indexes, multiplicities, elements);
            return GetChildInstanceRef(elements, multiplicities);
        }

        /// <summary>
        /// The concrete reference of the last element: its bind with every repeat on the way set to
        /// the given instance (0 elsewhere). Null when the binds do not nest like the elements.
        /// </summary>
        public TreeReference GetChildInstanceRef(List<FormElementBase> elements, List<int> multiplicities)
        {
            if (elements == null || elements.Count == 0)
            {
                return null;
            }
            TreeReference bind = elements[elements.Count - 1]?.Bind?.TreeRef;
            if (bind == null)
            {
                return null;
            }
            var levels = RefUtils.Levels(bind).Select(l => new KeyValuePair<string, int>(l.Key, 0)).ToList();
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i] is GroupDef group && group.GetRepeat())
                {
                    var repeatLevels = RefUtils.Levels(group.Bind?.TreeRef);
                    if (repeatLevels.Count == 0 || repeatLevels.Count > levels.Count)
                    {
                        return null;
                    }
                    for (int j = 0; j < repeatLevels.Count; j++)
                    {
                        if (repeatLevels[j].Key != levels[j].Key)
                        {
                            return null;
                        }
                    }
                    int last = repeatLevels.Count - 1;
                    levels[last] = new KeyValuePair<string, int>(levels[last].Key, multiplicities[i]);
                }
            }
            return RefUtils.Build(levels);
        }

        /// <summary>
        /// The question bound to the node: with generic false, the question whose bind names the same
        /// path; with true, also (failing that) a question bound to a node of the same name.
        /// </summary>
        public static QuestionDef FindQuestionByRef(TreeReference r, FormDef f, bool generic)
        {
            if (r == null || f == null)
            {
                return null;
            }
            f.IndexElements();
            if (f._questionsByKey.TryGetValue(RefUtils.Key(r), out QuestionDef found))
            {
                return found;
            }
            return generic && f._questionsByName.TryGetValue(r.GetNameLast() ?? string.Empty, out found) ? found : null;
        }

        /// <summary>
        /// The group or repeat bound to the node's path; the innermost when several share it.
        /// </summary>
        public static GroupDef FindGroupByRef(TreeReference r, FormDef f)
        {
            if (r == null || f == null)
            {
                return null;
            }
            f.IndexElements();
            return f._groupsByKey.TryGetValue(RefUtils.Key(r), out GroupDef found) ? found : null;
        }

        /// <summary>
        /// Indexes the questions and groups by bound path (first question, innermost group) and the
        /// questions by node name, once the tree is complete.
        /// </summary>
        private void IndexElements()
        {
            if (_questionsByKey != null)
            {
                return;
            }
            var questionsByKey = new Dictionary<string, QuestionDef>();
            var questionsByName = new Dictionary<string, QuestionDef>();
            var groupsByKey = new Dictionary<string, GroupDef>();
            Visit(this, e =>
            {
                if (e.Bind?.TreeRef == null)
                {
                    return;
                }
                string key = RefUtils.Key(e.Bind.TreeRef);
                if (e is QuestionDef q)
                {
                    questionsByKey.TryAdd(key, q);
                    questionsByName.TryAdd(e.Bind.TreeRef.GetNameLast(), q);
                }
                else if (e is GroupDef g)
                {
                    groupsByKey[key] = g;
                }
            });
            _groupsByKey = groupsByKey;
            _questionsByName = questionsByName;
            _questionsByKey = questionsByKey;
        }

        private static T FindElement<T>(FormElementBase parent, Func<FormElementBase, bool> match) where T : FormElementBase
        {
            if (parent.Children == null)
            {
                return null;
            }
            foreach (FormElementBase child in parent.Children)
            {
                if (child is T t && match(child))
                {
                    return t;
                }
                T found = FindElement<T>(child, match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static void Visit(FormElementBase parent, Action<FormElementBase> action)
        {
            if (parent.Children == null)
            {
                return;
            }
            foreach (FormElementBase child in parent.Children)
            {
                action(child);
                Visit(child, action);
            }
        }

        #endregion

        #region Texts

        /// <summary>
        /// The itext with that id (and form, e.g. "long", "short", "image") in the current language,
        /// falling back to the default language; null when there is none.
        /// </summary>
        public string GetIText(string textId, string form)
        {
            if (_localizer == null || string.IsNullOrEmpty(textId))
            {
                return null;
            }
            string id = string.IsNullOrEmpty(form) ? textId : textId + ";" + form;
            string locale = _localizer.GetLocale() ?? _localizer.GetDefaultLocale();
            string text = locale == null ? null : _localizer.GetRawText(locale, id);
            string dflt = _localizer.GetDefaultLocale();
            if (text == null && dflt != null && dflt != locale)
            {
                text = _localizer.GetRawText(dflt, id);
            }
            return text;
        }

        /// <summary>
        /// Registers the expression of an &lt;output value="..."/&gt;; the text holds "${n}" for it.
        /// </summary>
        public int AddOutputFragment(string expr)
        {
            _outputFragments.Add(expr);
            return _outputFragments.Count - 1;
        }

        /// <summary>
        /// Fills a label: each "${n}" with the value of output n evaluated at contextRef, then any
        /// {{data name}} or {(formula)} placeholder through the app's formula text evaluation.
        /// </summary>
        public string FillTemplateString(string template, TreeReference contextRef)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template;
            }
            string result = OutputPlaceholderRegex.Replace(template, m =>
            {
                int n = int.Parse(m.Groups[1].Value);
                if (n >= _outputFragments.Count)
                {
                    return m.Value;
                }
                if (!_parsedOutputs.TryGetValue(n, out XPathExpression expr))
                {
                    expr = XPathParseTool.ParseXPath(_outputFragments[n]);
                    _parsedOutputs[n] = expr;
                }
                return XPathFuncExpr.ToString(expr.Eval(Instance, new EvaluationContext(exprEvalContext, contextRef)), true);
            });
            if (FormulaUtils.ContainsPlaceholders(result))
            {
                result = this.EvalText(result, contextRef);
            }
            return result;
        }

        #endregion

        #region Binds

        /// <summary>
        /// Adds a bind; a second bind of the same path adds to the first.
        /// </summary>
        public DataBinding AddBinding(DataBinding binding)
        {
            if (_bindingsByKey.TryGetValue(binding.Key, out DataBinding existing))
            {
                if (binding.DataType >= 0)
                {
                    existing.DataType = binding.DataType;
                }
                existing.Required = binding.Required ?? existing.Required;
                existing.ReadOnly = binding.ReadOnly ?? existing.ReadOnly;
                existing.Relevant = binding.Relevant ?? existing.Relevant;
                existing.Constraint = binding.Constraint ?? existing.Constraint;
                existing.PreloadHandler = binding.PreloadHandler ?? existing.PreloadHandler;
                existing.PreloadParams = binding.PreloadParams ?? existing.PreloadParams;
                return existing;
            }
            _bindings.Add(binding);
            _bindingsByKey[binding.Key] = binding;
            return binding;
        }

        /// <summary>
        /// The bind of the node's path, or null.
        /// </summary>
        public DataBinding GetBinding(TreeReference r)
        {
            return r != null && _bindingsByKey.TryGetValue(RefUtils.Key(r), out DataBinding binding) ? binding : null;
        }

        public Constraint GetConstraint(TreeReference r)
        {
            return GetBinding(r)?.Constraint;
        }

        /// <summary>
        /// True when the node's constraint holds for the given value (the value is put on the node
        /// only while the constraint is evaluated). No value, or no constraint, always passes.
        /// </summary>
        public bool EvaluateConstraint(TreeReference r, IAnswerData data)
        {
            Constraint constraint = GetConstraint(r);
            if (constraint == null || data == null)
            {
                return true;
            }
            TreeElement node = Instance.ResolveReference(r);
            if (node == null)
            {
                return true;
            }
            IAnswerData old = node.GetValue();
            node.SetValue(data, false);
            try
            {
                return constraint.Eval(Instance, new EvaluationContext(exprEvalContext, r));
            }
            finally
            {
                node.SetValue(old, false);
            }
        }

        #endregion

        #region Triggerables

        /// <summary>
        /// Registers a triggerable. An equal one already registered gets the new targets and is
        /// returned instead. After Initialize, a new triggerable is evaluated at once.
        /// </summary>
        public Triggerable AddTriggerable(Triggerable t)
        {
            if (_triggerableSet.TryGetValue(t, out Triggerable existing))
            {
                foreach (TreeReference target in t.Targets)
                {
                    existing.AddTarget(target);
                }
                IndexTargets(existing);
                _orderedTriggerables = null;
                return existing;
            }
            _triggerables.Add(t);
            _triggerableSet[t] = t;
            List<TreeReference> triggers = t.GetTriggers(Instance);
            _triggersOf[t] = triggers;
            if (triggers == null)
            {
                _anyChangeTriggerables.Add(t);
            }
            else
            {
                foreach (string key in triggers.Select(RefUtils.Key).Distinct())
                {
                    if (!_triggerIndex.TryGetValue(key, out List<Triggerable> list))
                    {
                        list = new List<Triggerable>();
                        _triggerIndex[key] = list;
                    }
                    list.Add(t);
                }
            }
            IndexTargets(t);
            _orderedTriggerables = null;
            if (_initialized)
            {
                Evaluate(new List<Triggerable> { t }, Instance.GetRoot().GetRef());
            }
            return t;
        }

        private void IndexTargets(Triggerable t)
        {
            if (t is Condition.Condition c && c.Action == ConditionAction.Relevant)
            {
                foreach (TreeReference target in t.Targets)
                {
                    _relevanceByTarget[RefUtils.Key(target)] = c;
                }
            }
        }

        /// <summary>
        /// Checks that the triggerables can be ordered (no calculation or relevance depends on
        /// itself through others); throws XFormParseException otherwise.
        /// </summary>
        public void FinalizeTriggerables()
        {
            GetOrderedTriggerables();
        }

        /// <summary>
        /// All triggerables, each after every cascading triggerable whose targets it reads.
        /// </summary>
        private List<Triggerable> GetOrderedTriggerables()
        {
            if (_orderedTriggerables != null)
            {
                return _orderedTriggerables;
            }
            var successors = new Dictionary<Triggerable, List<Triggerable>>(ReferenceEqualityComparer.Instance);
            var inDegree = new Dictionary<Triggerable, int>(ReferenceEqualityComparer.Instance);
            var position = new Dictionary<Triggerable, int>(ReferenceEqualityComparer.Instance);
            for (int i = 0; i < _triggerables.Count; i++)
            {
                inDegree[_triggerables[i]] = 0;
                position[_triggerables[i]] = i;
            }
            foreach (Triggerable t in _triggerables)
            {
                var next = DirectDependents(t).Where(d => !ReferenceEquals(d, t)).Distinct().ToList();
                successors[t] = next;
                foreach (Triggerable d in next)
                {
                    inDegree[d]++;
                }
            }
            var ordered = new List<Triggerable>(_triggerables.Count);
            var ready = new List<Triggerable>(_triggerables.Where(t => inDegree[t] == 0));
            while (ready.Count > 0)
            {
                Triggerable t = ready[0];
                ready.RemoveAt(0);
                ordered.Add(t);
                foreach (Triggerable d in successors[t])
                {
                    if (--inDegree[d] == 0)
                    {
                        // keep registration order among the ready ones
                        int pos = ready.FindIndex(r => position[r] > position[d]);
                        ready.Insert(pos < 0 ? ready.Count : pos, d);
                    }
                }
            }
            if (ordered.Count != _triggerables.Count)
            {
                var cycle = _triggerables.Where(t => inDegree[t] > 0)
                    .SelectMany(t => t.Targets).Select(r => r.GetNameLast()).Distinct();
                throw new XFormParseException("Cycle detected in the form's relevant and calculation logic (fields: " + string.Join(", ", cycle) + ")");
            }
            _orderedTriggerables = ordered;
            return ordered;
        }

        /// <summary>
        /// The triggerables that read what t changes (nothing when t does not cascade).
        /// </summary>
        private IEnumerable<Triggerable> DirectDependents(Triggerable t)
        {
            if (!t.CanCascade())
            {
                yield break;
            }
            foreach (TreeReference target in t.Targets)
            {
                foreach (Triggerable d in TriggeredBy(RefUtils.Key(target), false))
                {
                    yield return d;
                }
            }
            foreach (Triggerable d in _anyChangeTriggerables)
            {
                yield return d;
            }
        }

        /// <summary>
        /// The triggerables reading the path; with subtree, also those reading any node below it.
        /// </summary>
        private IEnumerable<Triggerable> TriggeredBy(string key, bool subtree)
        {
            if (!subtree)
            {
                return _triggerIndex.TryGetValue(key, out List<Triggerable> list) ? list : Enumerable.Empty<Triggerable>();
            }
            string prefix = key + "/";
            return _triggerIndex.Where(kv => kv.Key == key || kv.Key.StartsWith(prefix)).SelectMany(kv => kv.Value);
        }

        /// <summary>
        /// The given triggerables plus, through cascading ones, everything that depends on them.
        /// </summary>
        private HashSet<Triggerable> WithDependents(IEnumerable<Triggerable> start)
        {
            var set = new HashSet<Triggerable>(ReferenceEqualityComparer.Instance);
            var queue = new Queue<Triggerable>();
            foreach (Triggerable t in start)
            {
                if (set.Add(t))
                {
                    queue.Enqueue(t);
                }
            }
            while (queue.Count > 0)
            {
                foreach (Triggerable d in DirectDependents(queue.Dequeue()))
                {
                    if (set.Add(d))
                    {
                        queue.Enqueue(d);
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// Runs the triggerables in dependency order, each in every context its context reference
        /// takes around anchorRef (the node, or the top of the subtree, that changed); a
        /// triggerable that reads what changed beyond its own repeat instance runs in every
        /// context instead (see ReadsOtherInstances).
        /// </summary>
        private void Evaluate(ICollection<Triggerable> toRun, TreeReference anchorRef)
        {
            if (toRun.Count == 0 || Instance == null)
            {
                return;
            }
            var set = toRun as HashSet<Triggerable> ?? new HashSet<Triggerable>(toRun, ReferenceEqualityComparer.Instance);
            var changed = new HashSet<string> { RefUtils.Key(anchorRef) };
            var changedEverywhere = new HashSet<string>();
            foreach (Triggerable t in GetOrderedTriggerables())
            {
                if (set.Contains(t))
                {
                    bool everywhere = ReadsOtherInstances(t, anchorRef, changed, changedEverywhere);
                    EvaluateTriggerable(t, everywhere ? Instance.GetRoot().GetRef() : anchorRef);
                    foreach (TreeReference target in t.Targets)
                    {
                        changed.Add(RefUtils.Key(target));
                        if (everywhere)
                        {
                            changedEverywhere.Add(RefUtils.Key(target));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when t, run for a change at anchorRef, must run in every instance of its context
        /// rather than in the anchor's: it reads a node changed in every instance, or reads a
        /// changed node through a path that leaves the instance it is evaluated in, such as
        /// sum(/data/rpt/q) or PRIOR('q') inside the repeat rpt (where ../q stays in it).
        /// </summary>
        private bool ReadsOtherInstances(Triggerable t, TreeReference anchorRef, HashSet<string> changed, HashSet<string> changedEverywhere)
        {
            if (!_triggersOf.TryGetValue(t, out List<TreeReference> triggers) || triggers == null)
            {
                return false;
            }
            var contextLevels = RefUtils.Levels(t.ContextRef);
            var anchorLevels = RefUtils.Levels(anchorRef);
            int anchored = 0;
            while (anchored < contextLevels.Count && anchored < anchorLevels.Count && contextLevels[anchored].Key == anchorLevels[anchored].Key)
            {
                anchored++;
            }
            foreach (TreeReference trigger in triggers)
            {
                string key = RefUtils.Key(trigger);
                if (IsAtOrBelow(key, changedEverywhere) || (IsAtOrBelow(key, changed) && XPathConditional.SharedLevels(trigger) < anchored))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsAtOrBelow(string key, HashSet<string> keys)
        {
            for (string k = key; k.Length > 0; k = k.Substring(0, Math.Max(0, k.LastIndexOf('/'))))
            {
                if (keys.Contains(k))
                {
                    return true;
                }
            }
            return keys.Contains("/");
        }

        private void EvaluateTriggerable(Triggerable t, TreeReference anchorRef)
        {
            TreeReference context = t.ContextRef == null ? Instance.GetRoot().GetRef() : RefUtils.Contextualize(t.ContextRef, anchorRef);
            foreach (TreeReference qualified in Instance.ExpandReference(context))
            {
                t.Apply(Instance, new EvaluationContext(exprEvalContext, qualified), this);
            }
        }

        /// <summary>
        /// Runs everything that depends on the node, after its value was set directly; the hidden
        /// column fields of a select ("namezz3") are set from the chosen row first.
        /// </summary>
        public void TriggerTriggerables(TreeReference r)
        {
            if (r == null)
            {
                return;
            }
            TreeElement node = Instance.ResolveReference(r);
            List<TreeElement> hiddens = node == null ? new List<TreeElement>() : UpdateHiddens(node, node.GetValue(), null);
            RunDependents(r);
            foreach (TreeElement hidden in hiddens)
            {
                RunDependents(hidden.GetRef());
            }
        }

        private void RunDependents(TreeReference r)
        {
            var start = TriggeredBy(RefUtils.Key(r), false).Concat(_anyChangeTriggerables);
            Evaluate(WithDependents(start), r);
        }

        /// <summary>
        /// Runs everything that reads the node or any node below it (after repeat instances were
        /// added or removed there).
        /// </summary>
        private void TriggerTriggerablesForSubtree(TreeReference r)
        {
            var start = TriggeredBy(RefUtils.Key(r), true).Concat(_anyChangeTriggerables);
            Evaluate(WithDependents(start), r);
        }

        /// <summary>
        /// Evaluates again the triggerables that set the node or nodes below it (e.g. its
        /// calculation), in the context of rootRef; with cascade, also what depends on them.
        /// </summary>
        public void InitializeTriggerables(TreeReference rootRef, bool cascade)
        {
            if (rootRef == null)
            {
                return;
            }
            string key = RefUtils.Key(rootRef);
            string prefix = key == "/" ? "/" : key + "/";
            var start = _triggerables.Where(t => t.Targets.Any(target =>
            {
                string targetKey = RefUtils.Key(target);
                return targetKey == key || targetKey.StartsWith(prefix);
            })).ToList();
            Evaluate(cascade ? WithDependents(start) : new HashSet<Triggerable>(start, ReferenceEqualityComparer.Instance), rootRef);
        }

        /// <summary>
        /// InitializeTriggerables for every node with that data name.
        /// </summary>
        public void InitializeTriggerablesForDataName(string dataName, bool cascade)
        {
            TreeReference r = Instance?.GetRefForDataName(dataName);
            if (r != null)
            {
                InitializeTriggerables(r, cascade);
            }
        }

        /// <summary>
        /// Evaluates every triggerable for every node.
        /// </summary>
        private void InitializeAllTriggerables()
        {
            Evaluate(new HashSet<Triggerable>(_triggerables, ReferenceEqualityComparer.Instance), Instance.GetRoot().GetRef());
        }

        /// <summary>
        /// The relevance condition of a repeat evaluated for one instance (which may not exist yet),
        /// and the relevance of the node holding the repeat.
        /// </summary>
        public bool IsRepeatRelevant(TreeReference repeatRef)
        {
            if (repeatRef == null)
            {
                return false;
            }
            bool relevant = GetBinding(repeatRef)?.Relevant ?? true;
            if (relevant && _relevanceByTarget.TryGetValue(RefUtils.Key(repeatRef), out Condition.Condition condition))
            {
                relevant = condition.EvalBool(Instance, new EvaluationContext(exprEvalContext, repeatRef));
            }
            if (relevant)
            {
                TreeElement parent = Instance.ResolveReference(repeatRef.GetParentRef());
                relevant = parent == null || parent.IsRelevant();
            }
            return relevant;
        }

        #endregion

        #region Answers

        /// <summary>
        /// Puts the value on the node (whose observers hear None); false when it did not change.
        /// </summary>
        private static bool SetNodeValue(TreeElement node, IAnswerData data)
        {
            if (SameValue(node.GetValue(), data))
            {
                return false;
            }
            node.SetValue(data, true);
            return true;
        }

        private static bool SameValue(IAnswerData a, IAnswerData b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            return a.GetType() == b.GetType() && XFormAnswerDataSerializer.SerializeAnswerData(a) == XFormAnswerDataSerializer.SerializeAnswerData(b);
        }

        /// <summary>
        /// Sets a calculated or copied value and the hidden column fields beside it ("namezz3"
        /// holds column 3 of the chosen row): taken from the source's own hidden fields when the
        /// value is a copy of sourceRef, else from the selected choice. midTrigger is true inside a
        /// triggerable run (which goes on with the dependents); false runs the dependents here.
        /// </summary>
        public void SetAnswerAndHiddens(IAnswerData data, TreeReference r, TreeReference sourceRef, bool midTrigger)
        {
            TreeElement node = Instance.ResolveReference(r);
            if (node == null)
            {
                return;
            }
            bool changed = SetNodeValue(node, data);
            List<TreeElement> hiddens = UpdateHiddens(node, data, sourceRef);
            if (!midTrigger && changed)
            {
                RunDependents(r);
            }
            foreach (TreeElement hidden in hiddens)
            {
                RunDependents(hidden.GetRef());
            }
        }

        /// <summary>
        /// Sets the value of the node (and its hidden column fields) and runs everything depending
        /// on it; with force, even when the value did not change.
        /// </summary>
        public void SetAnswerAndTriggerAll(IAnswerData data, TreeReference r, TreeElement e, bool force)
        {
            e = e ?? Instance.ResolveReference(r);
            if (e == null)
            {
                return;
            }
            r = r ?? e.GetRef();
            bool changed = SetNodeValue(e, data);
            List<TreeElement> hiddens = UpdateHiddens(e, data, null);
            if (changed || force)
            {
                RunDependents(r);
            }
            foreach (TreeElement hidden in hiddens)
            {
                RunDependents(hidden.GetRef());
            }
        }

        /// <summary>
        /// Updates the "namezzN" siblings of the node; returns those that changed.
        /// </summary>
        private List<TreeElement> UpdateHiddens(TreeElement node, IAnswerData data, TreeReference sourceRef)
        {
            var changed = new List<TreeElement>();
            TreeElement parent = node.Parent;
            if (parent == null)
            {
                return changed;
            }
            string prefix = FormulaUtils.ToInternalDataName(node.Name, 0);
            prefix = prefix.Substring(0, prefix.Length - 1);
            TreeElement source = sourceRef == null ? null : Instance.ResolveReference(sourceRef);
            List<SelectChoice> choices = null;
            bool choicesKnown = false;
            for (int i = 0; i < parent.GetNumChildren(); i++)
            {
                TreeElement sibling = parent.GetChildAt(i);
                if (sibling.Multiplicity < 0 || !sibling.Name.StartsWith(prefix)
                    || !int.TryParse(sibling.Name.Substring(prefix.Length), out int column))
                {
                    continue;
                }
                string text;
                if (source != null)
                {
                    TreeElement sourceHidden = source.Parent?.GetChild(FormulaUtils.ToInternalDataName(source.Name, column), 0);
                    IAnswerData v = sourceHidden?.GetValue();
                    text = v == null ? null : XFormAnswerDataSerializer.SerializeAnswerData(v);
                }
                else if (data == null)
                {
                    text = null;
                }
                else
                {
                    if (!choicesKnown)
                    {
                        choices = GetSelectedChoices(node, data);
                        choicesKnown = true;
                    }
                    if (choices == null)
                    {
                        continue;
                    }
                    text = string.Join(XFormAnswerDataSerializer.Delimiter.ToString(), choices.Select(c => c?.CellString(column) ?? string.Empty));
                }
                IAnswerData value = string.IsNullOrEmpty(text) ? null : XFormAnswerDataParser.GetAnswerData(text, sibling.DataType);
                if (SetNodeValue(sibling, value))
                {
                    changed.Add(sibling);
                }
            }
            return changed;
        }

        /// <summary>
        /// The rows chosen by a select answer (null for other answers); a selection without its row
        /// is looked up in the question's choices.
        /// </summary>
        private List<SelectChoice> GetSelectedChoices(TreeElement node, IAnswerData data)
        {
            List<Selection> selections;
            if (data.Value is Selection one)
            {
                selections = new List<Selection> { one };
            }
            else if (data.Value is List<Selection> many)
            {
                selections = many;
            }
            else
            {
                return null;
            }
            QuestionDef question = null;
            var result = new List<SelectChoice>();
            foreach (Selection s in selections)
            {
                SelectChoice choice = s.choice;
                if (choice == null)
                {
                    question = question ?? FindQuestionByRef(node.GetRef(), this, true);
                    choice = question?.GetChoiceForValue(s.GetValue());
                }
                result.Add(choice);
            }
            return result;
        }

        #endregion

        #region Repeats

        /// <summary>
        /// Whether the user may add the repeat instance the index points at: with jr:count only
        /// below the count, with jr:noAddRemove never.
        /// </summary>
        public bool CanCreateRepeat(TreeReference repeatRef, FormIndex index)
        {
            if (!(GetChild(index) is GroupDef repeat))
            {
                return false;
            }
            if (repeat.GetCountReference() != null)
            {
                TreeElement countNode = Instance.ResolveReference(RefUtils.Contextualize(repeat.GetCountReference(), repeatRef));
                IAnswerData count = countNode?.GetValue();
                if (count == null)
                {
                    return false;
                }
                return index.GetInstanceIndex() < Convert.ToInt64(count.UnPack(), System.Globalization.CultureInfo.InvariantCulture);
            }
            return !repeat.DontAllowRepeatDelete;
        }

        /// <summary>
        /// Adds a repeat instance (a copy of the template) after the existing ones of the repeat the
        /// index points at, gives it its binds and initial calculations, and updates what reads the
        /// repeat.
        /// </summary>
        public void CreateNewRepeat(FormIndex index)
        {
            TreeReference repeatRef = GetChildInstanceRef(index);
            if (repeatRef == null)
            {
                throw new InvalidReferenceException("No repeat at this position of the form");
            }
            CreateRepeatInstance(repeatRef);
        }

        /// <summary>
        /// Removes the repeat instance the index points at (the following ones move down one
        /// place) and updates what reads the repeat. The returned index points at the same
        /// position: the next instance, or the new-repeat prompt.
        /// </summary>
        public FormIndex DeleteRepeat(FormIndex index)
        {
            TreeReference repeatRef = GetChildInstanceRef(index);
            TreeElement node = repeatRef == null ? null : Instance.ResolveReference(repeatRef);
            if (node == null || node.Parent == null)
            {
                throw new InvalidReferenceException("No repeat instance at this position of the form");
            }
            TreeElement parent = node.Parent;
            TreeReference anchor = RefUtils.Contextualize(RefUtils.Genericize(repeatRef), parent.GetRef());
            parent.RemoveChild(node);
            TriggerTriggerablesForSubtree(anchor);
            return index;
        }

        /// <summary>
        /// Appends one instance to the repeat at repeatRef (whose parent must exist). The copy
        /// keeps the templates of repeats inside it, as restored instances do, so their rows go
        /// where the form puts them.
        /// </summary>
        private TreeElement CreateRepeatInstance(TreeReference repeatRef)
        {
            TreeElement parent = Instance.ResolveReference(repeatRef.GetParentRef());
            if (parent == null)
            {
                throw new InvalidReferenceException("Cannot create a repeat instance: no parent node for " + repeatRef.ToString());
            }
            string name = repeatRef.GetNameLast();
            TreeElement template = FindTemplate(parent, RefUtils.Levels(repeatRef).Select(l => l.Key).ToList());
            if (template == null)
            {
                throw new InvalidReferenceException("Cannot create a repeat instance: no template for " + repeatRef.ToString());
            }
            int mult = 0;
            for (int i = 0; i < parent.GetNumChildren(); i++)
            {
                TreeElement child = parent.GetChildAt(i);
                if (child.Name == name && child.Multiplicity >= 0)
                {
                    mult = Math.Max(mult, child.Multiplicity + 1);
                }
            }
            TreeElement node = template.DeepCopy(true);
            if (template.Multiplicity >= 0)
            {
                ClearValues(node);
            }
            node.Multiplicity = mult;
            node.Repeatable = true;
            node.Parent = parent;
            parent.AddChild(node);
            TreeReference newRef = node.GetRef();
            InitializeTriggerables(newRef, false);
            TriggerTriggerablesForSubtree(RefUtils.Contextualize(RefUtils.Genericize(newRef), parent.GetRef()));
            return node;
        }

        /// <summary>
        /// The template of a repeat: the parent's template child, else the template found by
        /// following templates down from the root, else (no template) an existing instance.
        /// </summary>
        private TreeElement FindTemplate(TreeElement parent, List<string> names)
        {
            string name = names[names.Count - 1];
            TreeElement existing = null;
            for (int i = 0; i < parent.GetNumChildren(); i++)
            {
                TreeElement child = parent.GetChildAt(i);
                if (child.Name == name)
                {
                    if (child.Multiplicity == RefUtils.Template)
                    {
                        return child;
                    }
                    existing = existing ?? child;
                }
            }
            TreeElement node = Instance.GetRoot();
            if (node.Name != names[0])
            {
                return existing;
            }
            for (int level = 1; level < names.Count && node != null; level++)
            {
                TreeElement next = null;
                for (int i = 0; i < node.GetNumChildren(); i++)
                {
                    TreeElement child = node.GetChildAt(i);
                    if (child.Name == names[level] && (next == null || child.Multiplicity == RefUtils.Template))
                    {
                        next = child;
                    }
                }
                node = next;
            }
            return node != null && node.Multiplicity == RefUtils.Template ? node : existing;
        }

        private static void ClearValues(TreeElement node)
        {
            if (node.GetNumChildren() == 0)
            {
                node.SetValue(null);
                return;
            }
            for (int i = 0; i < node.GetNumChildren(); i++)
            {
                ClearValues(node.GetChildAt(i));
            }
        }

        /// <summary>
        /// Adds one gallery row per file to the repeat the prompt's TableIndex points at, puts the
        /// file name in the row's image question (and the caption in the captionDataName field)
        /// and returns, per file, the reference of its image node. Dependents of the image are left
        /// to the caller (which sets the hot data first).
        /// </summary>
        public Dictionary<string, TreeReference> PopulateGallery(FormEntryPrompt galleryPrompt, List<string> fileNames, string captionDataName = null, string captionText = null)
        {
            var result = new Dictionary<string, TreeReference>();
            FormIndex tableIndex = galleryPrompt?.TableIndex;
            if (!(GetChild(tableIndex) is GroupDef repeat) || !repeat.GetRepeat() || fileNames == null)
            {
                return result;
            }
            TreeReference repeatRef = GetChildInstanceRef(tableIndex);
            QuestionDef image = FindElement<QuestionDef>(repeat, e => ((QuestionDef)e).ControlType == Constants.CONTROL_IMAGE_CHOOSE
                    && string.Equals(e.AppearanceAttr, "gallery", StringComparison.OrdinalIgnoreCase))
                ?? FindElement<QuestionDef>(repeat, e => ((QuestionDef)e).ControlType == Constants.CONTROL_IMAGE_CHOOSE);
            foreach (string fileName in fileNames)
            {
                TreeElement row = CreateRepeatInstance(repeatRef);
                TreeReference rowRef = row.GetRef();
                if (image?.Bind?.TreeRef != null)
                {
                    TreeReference imageRef = RefUtils.Contextualize(image.Bind.TreeRef, rowRef);
                    TreeElement imageNode = Instance.ResolveReference(imageRef);
                    if (imageNode != null)
                    {
                        SetNodeValue(imageNode, new StringData(fileName));
                        result[fileName] = imageNode.GetRef();
                    }
                }
                if (!string.IsNullOrEmpty(captionDataName))
                {
                    TreeElement caption = FindDescendant(row, captionDataName);
                    if (caption != null)
                    {
                        SetNodeValue(caption, new StringData(captionText ?? string.Empty));
                        TriggerTriggerables(caption.GetRef());
                    }
                }
            }
            return result;
        }

        private static TreeElement FindDescendant(TreeElement node, string name)
        {
            for (int i = 0; i < node.GetNumChildren(); i++)
            {
                TreeElement child = node.GetChildAt(i);
                if (child.Multiplicity >= 0 && child.Name == name)
                {
                    return child;
                }
                TreeElement found = FindDescendant(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        #endregion

        #region Data sources

        /// <summary>
        /// Gets row filters ready for the owner node: a simple filter takes the current value of
        /// its data name, a formula filter gets its field variables. The data source is
        /// registered on the fields the filters read, so it refreshes when they change. Returns
        /// true when there are filters to apply.
        /// </summary>
        public bool InitializeDataSourceFilters(TreeElement owner, List<RowFormula> filters, FormulaDataSource ds)
        {
            if (filters == null || filters.Count == 0)
            {
                return false;
            }
            TreeReference ownerRef = owner?.GetRef() ?? Instance.GetRoot().GetRef();
            foreach (RowFormula filter in filters)
            {
                if (!string.IsNullOrEmpty(filter.Formula))
                {
                    if (filter.FormulaFieldVars == null)
                    {
                        filter.InitFormulaAndVars(FormulaPlaceholderType.This, ds?.GetHeaderConfigs());
                    }
                    filter.SetEvalContext(new EvaluationContext(exprEvalContext, ownerRef));
                    filter.SetFormInstance(Instance);
                    foreach (string dataName in filter.FormulaFieldVars.Keys.ToList())
                    {
                        TreeElement field = FindFieldNode(dataName, ownerRef);
                        filter.FormulaFieldVars[dataName] = field?.GetValue()?.UnPack() ?? string.Empty;
                        ObserveForFilter(ds, field, owner);
                    }
                    filter.Prepare();
                }
                else if (!string.IsNullOrEmpty(filter.DataName))
                {
                    TreeElement field = FindFieldNode(FormulaUtils.EnsureDataName(filter.DataName), ownerRef);
                    IAnswerData value = field?.GetValue();
                    filter.DataValue = value == null ? string.Empty : XFormAnswerDataSerializer.SerializeAnswerData(value);
                    ObserveForFilter(ds, field, owner);
                }
            }
            return true;
        }

        /// <summary>
        /// The node with that data name nearest to contextRef (the same repeat instance when the
        /// field is in a repeat).
        /// </summary>
        private TreeElement FindFieldNode(string dataName, TreeReference contextRef)
        {
            TreeReference field = Instance.GetRefForDataName(dataName);
            if (field == null)
            {
                return null;
            }
            TreeReference r = RefUtils.Contextualize(RefUtils.Genericize(field), contextRef);
            List<TreeReference> matches = Instance.ExpandReference(r);
            return matches.Count == 0 ? null : Instance.ResolveReference(matches[0]);
        }

        private void ObserveForFilter(FormulaDataSource ds, TreeElement field, TreeElement owner)
        {
            if (ds == null || field == null || field == owner)
            {
                return;
            }
            if (_filterObservers.Add((ds, field)))
            {
                field.RegisterStateObserver(ds);
            }
        }

        #endregion

        #region Life cycle

        /// <summary>
        /// Gets a loaded (new or restored) instance ready: binds on every node, restored text typed,
        /// preloads for a new entry, every triggerable evaluated, formula data sources started.
        /// </summary>
        public void Initialize(IWorker worker, bool newInstance, bool hasFieldParams)
        {
            if (newInstance || (hasFieldParams && !IsLoadingExistingEntry))
            {
                Preload(false);
            }
            InitializeAllTriggerables();
            foreach (FormulaDataSource ds in DataSources.Values.OfType<FormulaDataSource>().Distinct().ToList())
            {
                if (FindElement<QuestionDef>(this, e => e.IsFormulaDataSource && ((QuestionDef)e).DataSource == ds) != null)
                {
                    ds.Initialize(worker);
                }
            }
            _initialized = true;
        }

        /// <summary>
        /// End-of-form work: the "end" timestamps. Returns true when the instance changed.
        /// </summary>
        public bool PostProcessInstance()
        {
            return Preload(true);
        }

        /// <summary>
        /// Sets the preloaded values: at the start every preload but "timestamp end", at the end
        /// only "timestamp end".
        /// </summary>
        private bool Preload(bool end)
        {
            bool changed = false;
            foreach (DataBinding binding in _bindings.Where(b => !string.IsNullOrEmpty(b.PreloadHandler)))
            {
                bool isEnd = binding.PreloadHandler == "timestamp" && binding.PreloadParams == "end";
                if (isEnd != end)
                {
                    continue;
                }
                foreach (TreeReference r in Instance.ExpandReference(binding.Nodeset))
                {
                    TreeElement node = Instance.ResolveReference(r);
                    IAnswerData value = node == null ? null : GetPreloadValue(binding, node);
                    if (value != null)
                    {
                        changed |= SetNodeValue(node, value);
                    }
                }
            }
            return changed;
        }

        private IAnswerData GetPreloadValue(DataBinding binding, TreeElement node)
        {
            IAnswerData value;
            switch (binding.PreloadHandler)
            {
                case "timestamp":
                    value = new DateTimeData(DateTime.Now);
                    break;
                case "date":
                    value = new DateData(DateTime.Today);
                    break;
                case "uid":
                    value = new StringData(Guid.NewGuid().ToString());
                    break;
                case "property":
                    string property = null;
                    if (binding.PreloadParams != null && exprEvalContext?.BuiltInValues != null)
                    {
                        exprEvalContext.BuiltInValues.TryGetValue(binding.PreloadParams, out property);
                    }
                    value = property == null ? null : new StringData(property);
                    break;
                default:
                    value = null;
                    break;
            }
            if (value != null && !(value is StringData) && node.DataType <= Constants.DATATYPE_TEXT)
            {
                value = new StringData(XFormAnswerDataSerializer.SerializeAnswerData(value));
            }
            return value;
        }

        #endregion
    }
}
