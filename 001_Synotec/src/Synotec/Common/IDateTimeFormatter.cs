/*
 * Formats date-time values as a short date, a short time, or both. The isUtc flag defaults to true
 * on each method when called through this interface.
 */
namespace Synotec.Common
{    
    public interface IDateTimeFormatter
    {
        string ToShortDate(System.DateTime dateTime, bool isUtc = true);
        string ToShortTime(System.DateTime dateTime, bool isUtc = true);
        string ToShortDateTime(System.DateTime dateTime, bool isUtc = true);
    }
}
