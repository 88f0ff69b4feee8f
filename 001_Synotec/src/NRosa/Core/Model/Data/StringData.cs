namespace NRosa.Core.Model.Data
{
    /// <summary>
    /// A text answer (also media file names and other text-like answers).
    /// </summary>
    public class StringData : IAnswerData
    {
        private string _value;

        public StringData(string s)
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
