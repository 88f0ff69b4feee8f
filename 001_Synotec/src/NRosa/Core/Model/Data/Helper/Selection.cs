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

namespace NRosa.Core.Model.Data.Helper
{
    public class Selection
    {
        public SelectChoice choice;
        public Selection(string value) { }
        public Selection(SelectChoice choice) { }
        public string GetValue() => throw null;
        public void AttachChoice(SelectChoice c) => throw null;
    }
}
