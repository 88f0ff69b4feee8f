/*
 * Route profiles for map directions: three by car, plus walking and cycling.
 */
namespace Synotec.Common
{    
    public enum MapRouteType
    {
        CarShortest,
        CarFastest,
        CarEfficient,
        Pedestrian,
        Bicycle
    }
}
