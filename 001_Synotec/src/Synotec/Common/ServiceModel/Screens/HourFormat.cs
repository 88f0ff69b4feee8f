/*
 * Clock styles for showing time, twelve-hour or twenty-four-hour. Twelve-hour is the default.
 */
namespace Synotec.Common.ServiceModel.Screens
{
    public enum HourFormat
    {
        Hours12,
        Hours24
    }
}
