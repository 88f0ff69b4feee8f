using NRosa.Core.Model;

namespace NRosa.Core.Model.Data.Helper
{
    /// <summary>
    /// One selected choice: its value, and the choice itself once known (attached from the
    /// question's list; a value restored from text may have none).
    /// </summary>
    public class Selection
    {
        public SelectChoice choice;
        private string _value;

        public Selection(string value)
        {
            _value = value;
        }

        public Selection(SelectChoice choice)
        {
            AttachChoice(choice);
        }

        public string GetValue()
        {
            return _value;
        }

        /// <summary>
        /// Links the choice; the selection's value becomes the choice's value.
        /// </summary>
        public void AttachChoice(SelectChoice c)
        {
            choice = c;
            if (c != null)
            {
                _value = c.Value();
            }
        }
    }
}
