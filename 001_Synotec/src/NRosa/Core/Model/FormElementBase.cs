using NRosa.Core.Services.Locale;
using NRosa.Model.Xform;
using Newtonsoft.Json;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Common.Utils;

namespace NRosa.Core.Model
{
    /// <summary>
    /// Common part of the form definition tree (FormDef, GroupDef, QuestionDef): children, the
    /// instance node it binds to, its label, its appearance and the app's extra attributes, read
    /// as text, numbers, flags, enums or JSON objects, plus its own state observers.
    /// </summary>
    public abstract class FormElementBase : Localizable
    {
        private Dictionary<string, string> _attributes = new Dictionary<string, string>();
        private List<IFormElementStateListener> _observers;
        private ScreenDesignFontStyle _labelStyle;
        private FlowLayoutInfo _flowLayout;
        private bool _labelStyleRead, _flowLayoutRead;

        public virtual int ID { get; set; }

        /// <summary>
        /// Child elements in body order; null for questions.
        /// </summary>
        public virtual List<FormElementBase> Children { get; set; }

        /// <summary>
        /// The enclosing group or form; null for the form itself.
        /// </summary>
        public FormElementBase Parent { get; set; }

        /// <summary>
        /// The instance node the element binds to (a generic reference in TreeRef).
        /// </summary>
        public XPathReference Bind { get; set; }

        /// <summary>
        /// Itext id of the label; null when the label is plain text.
        /// </summary>
        public string TextID { get; set; }

        /// <summary>
        /// Plain label text, with ${n} where the label held an output.
        /// </summary>
        public string LabelInnerText { get; set; }

        public string AppearanceAttr { get; set; }

        /// <summary>
        /// Attributes of the body control, its instance node and its bind (by local name; the
        /// control's own win).
        /// </summary>
        public Dictionary<string, string> Attributes
        {
            get { return _attributes; }
            set
            {
                _attributes = value ?? new Dictionary<string, string>();
                _labelStyleRead = _flowLayoutRead = false;
            }
        }

        public virtual FormElementBase GetChild(int i)
        {
            if (Children == null || i < 0 || i >= Children.Count)
            {
                return null;
            }
            return Children[i];
        }

        public virtual void AddChild(FormElementBase fe)
        {
            if (Children == null)
            {
                Children = new List<FormElementBase>();
            }
            fe.Parent = this;
            Children.Add(fe);
        }

        public virtual int GetNumChildren()
        {
            return Children == null ? 0 : Children.Count;
        }

        /// <summary>
        /// Number of questions below this element.
        /// </summary>
        public virtual int GetDeepChildCount()
        {
            int total = 0;
            if (Children != null)
            {
                foreach (FormElementBase child in Children)
                {
                    total += child.GetDeepChildCount();
                }
            }
            return total;
        }

        public virtual void LocaleChanged(string locale, Localizer localizer)
        {
            if (Children != null)
            {
                foreach (FormElementBase child in Children)
                {
                    child.LocaleChanged(locale, localizer);
                }
            }
            AlertStateObservers(FormElementStateChange.Locale);
        }

        public void RegisterStateObserver(IFormElementStateListener observer)
        {
            if (_observers == null)
            {
                _observers = new List<IFormElementStateListener>();
            }
            if (!_observers.Contains(observer))
            {
                _observers.Add(observer);
            }
        }

        public void UnregisterStateObserver(IFormElementStateListener observer)
        {
            _observers?.Remove(observer);
        }

        protected void AlertStateObservers(FormElementStateChange change)
        {
            if (_observers == null)
            {
                return;
            }
            foreach (IFormElementStateListener observer in _observers.ToList())
            {
                observer.FormElementStateChanged(this, change);
            }
        }

        /// <summary>
        /// The attribute's text, or null when absent.
        /// </summary>
        public string GetAttributeValue(string name)
        {
            return name != null && _attributes.TryGetValue(name, out string value) ? value : null;
        }

        public int GetAttributeValueInt(string name, int dflt)
        {
            string value = GetAttributeValue(name);
            return value != null && int.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int result) ? result : dflt;
        }

        /// <summary>
        /// True for "true", "true()", "yes" or "1" in any case; false when absent or anything else.
        /// </summary>
        public bool GetAttributeValueBool(string name)
        {
            string value = GetAttributeValue(name)?.Trim().ToLowerInvariant();
            return value == "true" || value == "true()" || value == "yes" || value == "1";
        }

        /// <summary>
        /// The attribute parsed as an enum member name (any case) or number; dflt otherwise.
        /// </summary>
        public T GetAttributeValueEnum<T>(string name, T dflt = default) where T : struct
        {
            string value = GetAttributeValue(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return dflt;
            }
            return Enum.TryParse(value.Trim(), true, out T result) ? result : dflt;
        }

        /// <summary>
        /// A JSON attribute (as the designer writes it: double- or single-quoted) as an object;
        /// dflt when absent or not readable. With SingleQuote, text that does not read as it is
        /// is read again with every single quote taken as a double quote.
        /// </summary>
        public T FromJsonAttribute<T>(string name, T dflt = default, StringEscapeType esc = StringEscapeType.SingleQuote)
        {
            string json = GetAttributeValue(name);
            if (string.IsNullOrWhiteSpace(json))
            {
                return dflt;
            }
            try
            {
                T result = JsonConvert.DeserializeObject<T>(json);
                return result == null ? dflt : result;
            }
            catch (JsonException)
            {
                if (esc != StringEscapeType.SingleQuote)
                {
                    return dflt;
                }
            }
            try
            {
                T result = JsonConvert.DeserializeObject<T>(json.Replace('\'', '"'));
                return result == null ? dflt : result;
            }
            catch (JsonException)
            {
                return dflt;
            }
        }

        public string BgColor
        {
            get { return GetAttributeValue("bgColor"); }
        }

        public ScreenDesignFontStyle LabelStyle
        {
            get
            {
                if (!_labelStyleRead)
                {
                    _labelStyle = FromJsonAttribute<ScreenDesignFontStyle>("labelStyle");
                    _labelStyleRead = true;
                }
                return _labelStyle;
            }
        }

        /// <summary>
        /// The flow layout the element is placed in ("flowLayout" attribute); null when none.
        /// </summary>
        public FlowLayoutInfo FlowLayout
        {
            get
            {
                if (!_flowLayoutRead)
                {
                    _flowLayout = FromJsonAttribute<FlowLayoutInfo>("flowLayout");
                    _flowLayoutRead = true;
                }
                return _flowLayout;
            }
        }

        /// <summary>
        /// True for the question that defines a formula data source: its list id is a formula
        /// data source id and it carries the formula columns.
        /// </summary>
        public bool IsFormulaDataSource
        {
            get
            {
                return Synotec.Common.FormulaDataSource.IsFormulaDataSourceId(GetAttributeValue("slistid"))
                    && !string.IsNullOrWhiteSpace(GetAttributeValue("formulaColumns"));
            }
        }

        /// <summary>
        /// A group shown as a table: a repeat with appearance "table", or the row group inside it.
        /// </summary>
        public bool IsTableWidget
        {
            get { return IsWidgetGroup("table"); }
        }

        /// <summary>
        /// A group shown as a gallery: a repeat with appearance "gallery", or the row group inside it.
        /// </summary>
        public bool IsGalleryWidget
        {
            get { return IsWidgetGroup("gallery"); }
        }

        private bool IsWidgetGroup(string appearance)
        {
            if (!(this is GroupDef))
            {
                return false;
            }
            if (string.Equals(AppearanceAttr, appearance, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return Parent is GroupDef parent && parent.GetRepeat()
                && string.Equals(parent.AppearanceAttr, appearance, StringComparison.OrdinalIgnoreCase);
        }
    }
}
