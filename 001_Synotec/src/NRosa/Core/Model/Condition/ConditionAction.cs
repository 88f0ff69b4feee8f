namespace NRosa.Core.Model.Condition
{
    /// <summary>
    /// What a Condition decides for its targets: relevance (relevant), being required (required)
    /// or being read only (readonly).
    /// </summary>
    public enum ConditionAction
    {
        Relevant,
        Required,
        ReadOnly
    }
}
