/*
 * The scan source, either the device camera or an external scanner. The camera is the default.
 */
namespace Synotec.Common.ServiceModel.Screens
{
    public enum ScannerType
    {
        DeviceCamera,
        ExternalScanner
    }
}
