using System.Runtime.Serialization;

namespace Synotec.Common.Utils
{
    /// <summary>
    /// The "address" part of a LocationIQ geocoding result. No address field is read, so none is
    /// mapped.
    /// </summary>
    [DataContract]
    public class LocationIQAddress
    {
    }
}
