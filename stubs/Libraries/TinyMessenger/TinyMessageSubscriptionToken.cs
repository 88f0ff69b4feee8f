// Stand-in for TinyMessenger's TinyMessageSubscriptionToken (the TinyIoC/TinyMessenger library),
// which no registry here serves.

namespace TinyMessenger
{
    /// <summary>
    /// Identifies one subscription; hand it back to TinyMessengerHub.Unsubscribe to end it.
    /// </summary>
    public sealed class TinyMessageSubscriptionToken
    {
        internal TinyMessageSubscriptionToken()
        {
        }
    }
}
