namespace Synotec.Common.Utils
{
    /// <summary>
    /// Which row a formula placeholder refers to: this row or the target row.
    /// </summary>
    public enum FormulaPlaceholderType
    {
        This,
        Target
    }
}
