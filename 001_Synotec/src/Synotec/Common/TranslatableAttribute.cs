namespace Synotec.Common
{
    /// <summary>
    /// Marks an enum whose members are offered for translation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class TranslatableAttribute : Attribute
    {
    }
}
