namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// Text kept as it was read, for nodes whose data type is unknown.
    /// </summary>
    public class UncastData : IAnswerData
    {
        private string _value;

        public UncastData(string s)
        {
            _value = s;
        }

        public object Value
        {
            get { return _value; }
            set { _value = value?.ToString(); }
        }

        public string GetDisplayText()
        {
            return _value;
        }

        public object UnPack()
        {
            return _value;
        }
    }
}
