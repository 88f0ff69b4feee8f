/*
 * How a result is returned, either as raw text or as JSON.
 */
namespace Synotec.Common.ServiceModel.Screens
{
    public enum ResultMode
    {
        RawText,
        Json
    }
}
