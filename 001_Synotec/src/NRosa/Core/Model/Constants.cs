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
    public class Constants
    {
        public const int CONTROL_IMAGE_CHOOSE = 10;   // ? = FormPR.ControlImage
        public const int DATATYPE_DECIMAL = 3, DATATYPE_INTEGER = 2, DATATYPE_LONG = 13, DATATYPE_CHOICE = 7, DATATYPE_CHOICE_LIST = 8,
            DATATYPE_DATE = 4, DATATYPE_TIME = 5, DATATYPE_DATE_TIME = 6, DATATYPE_BOOLEAN = 9, DATATYPE_GEOPOINT = 10;
        // values from FormPR consts, HistoryEntry.NRosaElementMap and XFormAnswerDataParser's switch
    }
}
