/*
 * Direction, distance-unit and map-style options for location features. GeoDirection runs
 * clockwise from North in eight 45-degree steps.
 */
namespace Synotec.Common
{
    public enum GeoDirection
    {
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West,
        NorthWest
    }
    public enum GeoDistanceUnit
    {
        Kms,
        Miles,
    }
    [Translatable]
    public enum GeoMapType
    {
        Standard,
        Satellite,
        Hybrid,
        Custom
    }
}
