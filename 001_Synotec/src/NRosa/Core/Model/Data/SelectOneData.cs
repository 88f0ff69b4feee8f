using NRosa.Core.Model.Data.Helper;

namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A single choice: Value is the Selection; UnPack() and GetDisplayText() give its value.
    /// </summary>
    public class SelectOneData : IAnswerData
    {
        private Selection _value;

        public SelectOneData(Selection s)
        {
            _value = s;
        }

        public object Value
        {
            get { return _value; }
            set { _value = (Selection)value; }
        }

        public string GetDisplayText()
        {
            return _value?.GetValue();
        }

        public object UnPack()
        {
            return _value?.GetValue();
        }
    }
}
