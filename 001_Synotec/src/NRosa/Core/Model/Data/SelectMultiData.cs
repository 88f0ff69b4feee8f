using System.Collections.Generic;
using System.Linq;
using NRosa.Core.Model.Data.Helper;
using NRosa.Xform.Util;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// Several choices: Value is the List&lt;Selection&gt;; UnPack() gives the values joined with
    /// XFormAnswerDataSerializer.Delimiter (what the multi-select functions split), the display
    /// text joins them with ", ".
    /// </summary>
    public class SelectMultiData : IAnswerData
    {
        private List<Selection> _value;

        public SelectMultiData(List<Selection> s)
        {
            _value = s ?? new List<Selection>();
        }

        public object Value
        {
            get { return _value; }
            set { _value = (List<Selection>)value ?? new List<Selection>(); }
        }

        public string GetDisplayText()
        {
            return string.Join(", ", _value.Select(s => s.GetValue()));
        }

        public object UnPack()
        {
            return string.Join(XFormAnswerDataSerializer.Delimiter.ToString(), _value.Select(s => s.GetValue()));
        }
    }
}
