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

namespace NRosa.Core.Model
{
    public abstract class FormElementBase : Localizable
    {
        public virtual int ID { get; set; }
        public virtual List<FormElementBase> Children { get; set; }
        public virtual FormElementBase GetChild(int i) => throw null;
        public virtual void AddChild(FormElementBase fe) => throw null;
        public virtual int GetDeepChildCount() => throw null;
        public virtual int GetNumChildren() => throw null;
        public virtual void LocaleChanged(string locale, Localizer localizer) => throw null;
        protected void AlertStateObservers(FormElementStateChange change) => throw null;
        public Dictionary<string, string> Attributes { get; set; }
        public int GetAttributeValueInt(string name, int dflt) => throw null;
        public bool GetAttributeValueBool(string name) => throw null;
        public string TextID { get; set; }
        public XPathReference Bind { get; set; }
        public string LabelInnerText { get; set; }
        public string AppearanceAttr { get; set; }
        public string GetAttributeValue(string name) => throw null;
        public T GetAttributeValueEnum<T>(string name, T dflt = default) where T : struct => throw null;
        public string BgColor { get; }
        public Synotec.Common.ServiceModel.Screens.ScreenDesignFontStyle LabelStyle { get; }
        public Synotec.Common.ServiceModel.Screens.FlowLayoutInfo FlowLayout { get; }
        public bool IsFormulaDataSource { get; }
        public T FromJsonAttribute<T>(string name, T dflt = default, Synotec.Common.Utils.StringEscapeType esc = default) => throw null;
        public bool IsTableWidget { get; }
        public bool IsGalleryWidget { get; }
    }
}
