namespace Synotec.Common
{
    /// <summary>
    /// Unit system for distances shown to the user.
    /// </summary>
    public enum MeasurementType
    {
        Metric,
        Imperial
    }
}
