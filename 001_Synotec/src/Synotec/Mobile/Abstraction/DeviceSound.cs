namespace Synotec.Mobile.Abstraction
{
    /// <summary>
    /// Sounds the device can play.
    /// </summary>
    public enum DeviceSound
    {
        ScannerBeep
    }
}
