namespace NRosa.Xpath
{
    /// <summary>
    /// Thrown by Pivot when an expression cannot be solved for its pivot values.
    /// </summary>
    public class UnpivotableExpressionException : Exception
    {
        public UnpivotableExpressionException()
        {
        }
    }
}
