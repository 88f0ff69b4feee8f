namespace NRosa.Core.Model
{
    /// <summary>
    /// What changed on a form element or instance node, sent to its state observers.
    /// Widgets listen for "the answer changed" under different names (None, NONE, ValueChanged,
    /// ANSWER_CHANGED, Data, AnswerText, Binary, New); they are aliases of one value, so the
    /// engine raises None and every widget hears its own name. Any is the same value too: a
    /// FormulaDataSource registered on the nodes its filters read refreshes on it.
    /// </summary>
    public enum FormElementStateChange
    {
        None = 0,
        NONE = None,
        ValueChanged = None,
        ANSWER_CHANGED = None,
        Data = None,
        AnswerText = None,
        Binary = None,
        New = None,
        Any = None,
        Locale = 1,
        Relevant = 2,
        Enabled = 3,
        Required = 4,
        QuestionText = 5,
        HintText = 6,
        ButtonText = 7,
        Valid = 8,
        Invalid = 9,
        Choices = 10,
        Reload = 11,
        Filter = 12
    }
}
