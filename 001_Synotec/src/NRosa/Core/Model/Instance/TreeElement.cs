using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NRosa.Core.Model.Data;
using NRosa.Xform.Util;

namespace NRosa.Core.Model.Instance
{
    /// <summary>
    /// A node of the instance tree: an element with its children and attributes, or an attribute
    /// of one. Leaves hold the answer. Repeat instances are siblings of the same name numbered by
    /// Multiplicity (0, 1, ...); the repeat template is the sibling with multiplicity
    /// TreeReference.INDEX_TEMPLATE, kept next to the instances at every level. Relevance and
    /// read-only state are inherited: a node is relevant (enabled) only when its ancestors are.
    /// Observers hear about state changes through AlertStateObservers.
    /// </summary>
    public class TreeElement
    {
        private readonly List<TreeElement> _children = new List<TreeElement>();
        private readonly List<TreeElement> _attributes = new List<TreeElement>();
        private readonly List<IFormElementStateListener> _observers = new List<IFormElementStateListener>();
        private IAnswerData _value;
        private bool _relevant = true;
        private bool _enabled = true;
        private bool _required;

        public TreeElement(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>
        /// Namespace URI of an attribute node; null when it has none.
        /// </summary>
        public string Namespace { get; set; }

        public int Multiplicity { get; set; }

        /// <summary>
        /// The element holding this node (for an attribute, the element it belongs to). Not
        /// serialized, so dumping a tree does not loop.
        /// </summary>
        [IgnoreDataMember]
        public TreeElement Parent { get; set; }

        private bool IsAttribute { get; set; }

        /// <summary>
        /// Set on repeat instances and on the repeat template.
        /// </summary>
        public bool Repeatable { get; set; }

        public bool IsTemplate => Multiplicity == TreeReference.INDEX_TEMPLATE;

        /// <summary>
        /// One of the Constants.DATATYPE_* codes; 0 for groups and untyped nodes.
        /// </summary>
        public int DataType { get; set; }

        public bool AlwaysInvisible { get; set; }

        /// <summary>
        /// Generic reference (text) of the node a copied media answer came from.
        /// </summary>
        public string DynamicSource { get; set; }

        public IAnswerData GetValue()
        {
            return _value;
        }

        /// <summary>
        /// Stores the answer without running any calculation. When the serialized answer changes
        /// and alertObservers is set, observers hear FormElementStateChange.None (the "answer
        /// changed" flag). Returns whether the answer changed.
        /// </summary>
        public bool SetValue(IAnswerData value, bool alertObservers = true)
        {
            bool changed = !SameAnswer(_value, value);
            _value = value;
            if (changed && alertObservers)
            {
                AlertStateObservers(FormElementStateChange.None);
            }
            return changed;
        }

        private static bool SameAnswer(IAnswerData a, IAnswerData b)
        {
            if (a == null || b == null)
            {
                return a == null && b == null;
            }
            return a.GetType() == b.GetType() &&
                XFormAnswerDataSerializer.SerializeAnswerData(a) == XFormAnswerDataSerializer.SerializeAnswerData(b);
        }

        /// <summary>
        /// Display text of the answer; empty when there is none.
        /// </summary>
        public string DisplayValue
        {
            get { return _value == null ? string.Empty : _value.GetDisplayText() ?? string.Empty; }
        }

        public bool IsLeaf()
        {
            return _children.Count == 0;
        }

        /// <summary>
        /// True for integer and decimal nodes, and for untyped nodes holding a number.
        /// </summary>
        public bool IsNumeric()
        {
            switch (DataType)
            {
                case Constants.DATATYPE_INTEGER:
                case Constants.DATATYPE_DECIMAL:
                case Constants.DATATYPE_LONG:
                    return true;
                case 0:
                    return _value is IntegerData || _value is DecimalData;
                default:
                    return false;
            }
        }

        #region Relevance, read-only and required state

        public bool IsRelevant()
        {
            return _relevant && (Parent == null || Parent.IsRelevant());
        }

        /// <summary>
        /// Observers of this node and of the descendants whose relevance follows it hear
        /// Relevant when the inherited relevance changes.
        /// </summary>
        public void SetRelevant(bool relevant)
        {
            if (_relevant == relevant)
            {
                return;
            }
            bool before = IsRelevant();
            _relevant = relevant;
            if (before != IsRelevant())
            {
                AlertInherited(FormElementStateChange.Relevant, e => e._relevant);
            }
        }

        public bool IsEnabled()
        {
            return _enabled && (Parent == null || Parent.IsEnabled());
        }

        /// <summary>
        /// False makes the node and its descendants read-only; observers whose state follows it
        /// hear Enabled.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (_enabled == enabled)
            {
                return;
            }
            bool before = IsEnabled();
            _enabled = enabled;
            if (before != IsEnabled())
            {
                AlertInherited(FormElementStateChange.Enabled, e => e._enabled);
            }
        }

        public bool IsRequired()
        {
            return _required;
        }

        public void SetRequired(bool required)
        {
            if (_required == required)
            {
                return;
            }
            _required = required;
            AlertStateObservers(FormElementStateChange.Required);
        }

        private void AlertInherited(FormElementStateChange change, Func<TreeElement, bool> ownFlag)
        {
            AlertStateObservers(change);
            foreach (TreeElement child in _children.ToList())
            {
                if (ownFlag(child))
                {
                    child.AlertInherited(change, ownFlag);
                }
            }
        }

        #endregion

        #region Children

        public int GetNumChildren()
        {
            return _children.Count;
        }

        public TreeElement GetChildAt(int i)
        {
            return _children[i];
        }

        /// <summary>
        /// The child with this name and multiplicity (INDEX_TEMPLATE finds the template). With
        /// INDEX_UNBOUND, the only instance of that name, or null when there are none or several.
        /// </summary>
        public TreeElement GetChild(string name, int mult)
        {
            if (mult == TreeReference.INDEX_UNBOUND)
            {
                var instances = GetChildrenWithName(name);
                return instances.Count == 1 ? instances[0] : null;
            }
            foreach (TreeElement child in _children)
            {
                if (child.Multiplicity == mult && (name == TreeReference.NAME_WILDCARD || child.Name == name))
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Every child of that name ("*": every child) in document order, templates excluded.
        /// Never null.
        /// </summary>
        public List<TreeElement> GetChildrenWithName(string name)
        {
            var result = new List<TreeElement>();
            foreach (TreeElement child in _children)
            {
                if ((name == TreeReference.NAME_WILDCARD || child.Name == name) && !child.IsTemplate)
                {
                    result.Add(child);
                }
            }
            return result;
        }

        /// <summary>
        /// Number of instances of that name, the template not counted.
        /// </summary>
        public int GetChildMultiplicity(string name)
        {
            int count = 0;
            foreach (TreeElement child in _children)
            {
                if (child.Name == name && !child.IsTemplate)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Adds the child after the last child of the same name (so repeat instances stay
        /// together), or at the end.
        /// </summary>
        public void AddChild(TreeElement child)
        {
            child.Parent = this;
            int last = _children.FindLastIndex(c => c.Name == child.Name);
            if (last < 0)
            {
                _children.Add(child);
            }
            else
            {
                _children.Insert(last + 1, child);
            }
        }

        /// <summary>
        /// Removes the child; later instances of the same name move down one multiplicity, so
        /// repeat instances stay numbered 0..n-1.
        /// </summary>
        public void RemoveChild(TreeElement child)
        {
            if (!_children.Remove(child))
            {
                return;
            }
            child.Parent = null;
            if (child.IsTemplate)
            {
                return;
            }
            foreach (TreeElement sibling in _children)
            {
                if (sibling.Name == child.Name && sibling.Multiplicity > child.Multiplicity)
                {
                    sibling.Multiplicity--;
                }
            }
        }

        #endregion

        #region Attributes

        public IReadOnlyList<TreeElement> Attributes => _attributes;

        /// <summary>
        /// The attribute node of that name; a null namespace matches any namespace.
        /// </summary>
        public TreeElement GetAttribute(string ns, string name)
        {
            foreach (TreeElement attr in _attributes)
            {
                if (attr.Name == name && (ns == null || ns == (attr.Namespace ?? string.Empty)))
                {
                    return attr;
                }
            }
            return null;
        }

        public string GetAttributeValue(string ns, string name)
        {
            TreeElement attr = GetAttribute(ns, name);
            return attr?.GetValue()?.Value as string;
        }

        /// <summary>
        /// Sets the attribute text; null removes the attribute.
        /// </summary>
        public void SetAttribute(string ns, string name, string value)
        {
            TreeElement attr = GetAttribute(ns, name);
            if (value == null)
            {
                if (attr != null)
                {
                    _attributes.Remove(attr);
                }
                return;
            }
            if (attr == null)
            {
                attr = new TreeElement(name) { Namespace = string.IsNullOrEmpty(ns) ? null : ns, IsAttribute = true, Parent = this };
                _attributes.Add(attr);
            }
            attr._value = new StringData(value);
        }

        #endregion

        /// <summary>
        /// Absolute reference of this node, with the multiplicity of each level; an attribute
        /// ends with a step "@name".
        /// </summary>
        public TreeReference GetRef()
        {
            var levels = new List<TreeElement>();
            for (TreeElement e = this; e != null; e = e.Parent)
            {
                levels.Insert(0, e);
            }
            TreeReference r = TreeReference.RootRef();
            foreach (TreeElement e in levels)
            {
                if (e.IsAttribute)
                {
                    r.Add("@" + e.Name, 0);
                }
                else
                {
                    r.Add(e.Name, e.Multiplicity);
                }
            }
            return r;
        }

        #region State observers

        /// <summary>
        /// Registering the same observer twice has no effect.
        /// </summary>
        public void RegisterStateObserver(IFormElementStateListener observer)
        {
            lock (_observers)
            {
                if (observer != null && !_observers.Contains(observer))
                {
                    _observers.Add(observer);
                }
            }
        }

        public void UnregisterStateObserver(IFormElementStateListener observer)
        {
            lock (_observers)
            {
                _observers.Remove(observer);
            }
        }

        /// <summary>
        /// Tells every observer of this node; observers may (un)register while being told.
        /// </summary>
        public void AlertStateObservers(FormElementStateChange change)
        {
            IFormElementStateListener[] observers;
            lock (_observers)
            {
                if (_observers.Count == 0)
                {
                    return;
                }
                observers = _observers.ToArray();
            }
            foreach (IFormElementStateListener observer in observers)
            {
                observer.FormElementStateChanged(this, change);
            }
        }

        #endregion

        /// <summary>
        /// Copy of this node and its subtree (values, attributes and state, not observers);
        /// repeat templates are copied only with includeTemplates. The copy has no parent.
        /// </summary>
        public TreeElement DeepCopy(bool includeTemplates)
        {
            var copy = new TreeElement(Name)
            {
                Namespace = Namespace,
                Multiplicity = Multiplicity,
                IsAttribute = IsAttribute,
                Repeatable = Repeatable,
                DataType = DataType,
                AlwaysInvisible = AlwaysInvisible,
                DynamicSource = DynamicSource,
                _value = _value,
                _relevant = _relevant,
                _enabled = _enabled,
                _required = _required,
            };
            foreach (TreeElement attr in _attributes)
            {
                TreeElement a = attr.DeepCopy(includeTemplates);
                a.Parent = copy;
                copy._attributes.Add(a);
            }
            foreach (TreeElement child in _children)
            {
                if (includeTemplates || !child.IsTemplate)
                {
                    TreeElement c = child.DeepCopy(includeTemplates);
                    c.Parent = copy;
                    copy._children.Add(c);
                }
            }
            return copy;
        }

        /// <summary>
        /// Fills this node (normally a copy of the form's own instance) from an imported tree of
        /// the same shape, such as a saved instance read back by XFormParser.RestoreDataModel.
        /// Leaves take the imported answer (with retypeValues, its text is read again as this
        /// node's data type, choices attached from the form's question); attributes the form does
        /// not define (widget state such as "CurrentPage") are copied;
        /// every repeat gets exactly the imported instances, each made from the repeat's template;
        /// nodes the import lacks keep their values and imported nodes the form lacks are ignored.
        /// </summary>
        public void Populate(TreeElement incoming, FormDef form, bool retypeValues)
        {
            if (incoming == null)
            {
                return;
            }

            foreach (TreeElement attr in incoming._attributes)
            {
                // the form's own attributes (list binds, version...) stay as the form defines them
                if (GetAttribute(null, attr.Name) == null && attr.Namespace != "http://www.w3.org/2000/xmlns/")
                {
                    SetAttribute(attr.Namespace, attr.Name, attr.GetValue()?.Value as string ?? XFormAnswerDataSerializer.SerializeAnswerData(attr.GetValue()) ?? string.Empty);
                }
            }

            if (IsLeaf())
            {
                if (incoming.IsLeaf())
                {
                    SetValue(retypeValues ? Retype(incoming.GetValue(), form) : incoming.GetValue(), false);
                }
                return;
            }

            foreach (string name in _children.Select(c => c.Name).Distinct().ToList())
            {
                TreeElement template = GetChild(name, TreeReference.INDEX_TEMPLATE);
                List<TreeElement> existing = GetChildrenWithName(name);
                List<TreeElement> imported = incoming.GetChildrenWithName(name).Where(c => !IsMarkedTemplate(c)).ToList();

                if (template != null || existing.Any(c => c.Repeatable))
                {
                    TreeElement prototype = template ?? existing[0];
                    foreach (TreeElement instance in existing)
                    {
                        _children.Remove(instance);
                        instance.Parent = null;
                    }
                    if (template == null)
                    {
                        // keep a template so the repeat can still grow
                        template = prototype.DeepCopy(true);
                        template.Multiplicity = TreeReference.INDEX_TEMPLATE;
                        AddChild(template);
                    }
                    for (int i = 0; i < imported.Count; i++)
                    {
                        TreeElement instance = prototype.DeepCopy(true);
                        instance.Multiplicity = i;
                        instance.Repeatable = true;
                        AddChild(instance);
                        instance.Populate(imported[i], form, retypeValues);
                    }
                }
                else
                {
                    foreach (TreeElement child in existing)
                    {
                        TreeElement match = incoming.GetChild(name, child.Multiplicity) ?? (existing.Count == 1 ? imported.FirstOrDefault() : null);
                        child.Populate(match, form, retypeValues);
                    }
                }
            }
        }

        /// <summary>
        /// A saved repeat template still carrying its jr:template attribute.
        /// </summary>
        private static bool IsMarkedTemplate(TreeElement e)
        {
            return e.GetAttribute(null, XFormUtils.JrTemplateXName?.LocalName ?? "template") != null;
        }

        /// <summary>
        /// The imported answer read again as this node's data type; empty text is no answer.
        /// </summary>
        private IAnswerData Retype(IAnswerData value, FormDef form)
        {
            string text = XFormAnswerDataSerializer.SerializeAnswerData(value);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            QuestionDef question = null;
            if (form != null && (DataType == Constants.DATATYPE_CHOICE || DataType == Constants.DATATYPE_CHOICE_LIST))
            {
                question = FormDef.FindQuestionByRef(GetRef(), form, true);
            }
            return XFormAnswerDataParser.GetAnswerData(text, DataType, question);
        }
    }
}
