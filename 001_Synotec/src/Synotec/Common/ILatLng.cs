/*
 * Read-only coordinate pair that location types can implement, so code can accept any of them.
 */
namespace Synotec.Common
{    
    public interface ILatLng
    {
        double Latitude { get; }

        double Longitude { get; }
    }
}
