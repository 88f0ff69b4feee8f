namespace Synotec.Common
{
    /// <summary>
    /// A named text value: a form field parameter, a REST header, a metadata entry or a user
    /// offered for reassignment.
    /// </summary>
    public class KeyValue
    {
        public KeyValue()
        {
        }

        public KeyValue(string key, string val)
        {
            Key = key;
            Val = val;
        }

        public string Key { get; set; }

        public string Val { get; set; }
    }
}
