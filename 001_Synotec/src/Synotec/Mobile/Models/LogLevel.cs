namespace Synotec.Mobile.Models
{
    /// <summary>
    /// User log levels, compared with the int AppUser.LogLevel: 1 and up logs errors, 2 and up debug
    /// output, and from ToMemory the device event history is kept untrimmed.
    /// </summary>
    public static class LogLevel
    {
        public const int ToMemory = 3;
    }
}
