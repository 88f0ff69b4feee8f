/*
 * Names the platforms a client can run on, with the web as one of them.
 */
namespace Synotec.Common
{    
    [Translatable]
    public enum DeviceOS
    {
        Android,
        IOS,
        Windows,
        Web
    }    
}
