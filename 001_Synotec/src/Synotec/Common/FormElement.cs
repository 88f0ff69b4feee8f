namespace Synotec.Common
{
    /// <summary>
    /// One field of a form as the server describes it (the screen's ElementsJsv list); used to
    /// type the answers read back from a submission.
    /// </summary>
    public class FormElement
    {
        public string Name { get; set; }

        public FormElementType ElementType { get; set; }

        public bool IsPersonalData { get; set; }

        /// <summary>
        /// Decimal places kept for a Decimal field; null or -1 keeps the text as entered.
        /// </summary>
        public int? Precision { get; set; }

        /// <summary>
        /// How the field's answer keys a data-source row (Upsert or Delete), or None.
        /// </summary>
        public FormElementBindType BindType { get; set; }

        /// <summary>
        /// Data-source column the field's answer is written to, if it is bound to one.
        /// </summary>
        public int? BoundColIndex { get; set; }

        /// <summary>
        /// True when the field's answer is the key of a data-source row that the entry updates or
        /// deletes.
        /// </summary>
        public bool IsDataSourceBindingKey()
        {
            return BindType != FormElementBindType.None;
        }
    }
}
