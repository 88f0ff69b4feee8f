/*
 * Control kinds on a listing screen design: title bar, filter bar and row line.
 */
namespace Synotec.Common.ServiceModel.Screens
{
    public enum ListingDesignControlType
    {
        titleBar,
        filterBar,
        rowLine
    }
}
