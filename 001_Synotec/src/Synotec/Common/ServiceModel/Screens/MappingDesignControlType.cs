/*
 * Control kinds on a map screen design: title bar, filter bar and map pins.
 */
using ServiceStack;

namespace Synotec.Common.ServiceModel.Screens
{
    public enum MappingDesignControlType
    {
        titleBar,
        filterBar,
        mapPin
    }
}
