namespace Synotec.Mobile.Models
{
    /// <summary>
    /// Severity of a validation message.
    /// </summary>
    public enum ValidationLevel
    {
        Error
    }
}
