namespace NRosa.Form.Api
{
    /// <summary>
    /// Outcome of checking an answer. The engine gives OK, RequiredButEmpty or
    /// ConstraintViolated; RangeMin (too few repeats) and Error (the save failed) are set by the
    /// app.
    /// </summary>
    public enum AnswerValidationResult
    {
        OK,
        RequiredButEmpty,
        ConstraintViolated,
        RangeMin,
        Error
    }
}
