// Stand-in for TinyMessenger's ITinyMessage (the TinyIoC/TinyMessenger library), which no
// registry here serves.

namespace TinyMessenger
{
    /// <summary>
    /// A message that can be published through a TinyMessengerHub.
    /// </summary>
    public interface ITinyMessage
    {
        object Sender { get; }
    }
}
