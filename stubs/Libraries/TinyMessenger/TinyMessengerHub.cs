// Stand-in for TinyMessenger's TinyMessengerHub (the TinyIoC/TinyMessenger library), which no
// registry here serves: publish/subscribe by message type, with the members the app calls.

namespace TinyMessenger
{
    /// <summary>
    /// Delivers each published message, on the publishing thread, to every subscriber of its type
    /// (or of a type it derives from). Safe to use from several threads; a subscriber may
    /// unsubscribe while a message is being delivered.
    /// </summary>
    public class TinyMessengerHub
    {
        private readonly object _lock = new();
        private readonly List<(TinyMessageSubscriptionToken Token, Type MessageType, Action<ITinyMessage> Deliver)> _subscriptions = new();

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : class, ITinyMessage
        {
            ArgumentNullException.ThrowIfNull(deliveryAction);
            var token = new TinyMessageSubscriptionToken();
            lock (_lock)
            {
                _subscriptions.Add((token, typeof(TMessage), m => deliveryAction((TMessage)m)));
            }
            return token;
        }

        public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) where TMessage : class, ITinyMessage
        {
            ArgumentNullException.ThrowIfNull(subscriptionToken);
            lock (_lock)
            {
                _subscriptions.RemoveAll(s => s.Token == subscriptionToken && s.MessageType == typeof(TMessage));
            }
        }

        /// <summary>
        /// A subscriber that throws does not stop delivery to the others, nor reach the publisher.
        /// </summary>
        public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            ArgumentNullException.ThrowIfNull(message);
            Action<ITinyMessage>[] receivers;
            lock (_lock)
            {
                receivers = _subscriptions.Where(s => s.MessageType.IsInstanceOfType(message)).Select(s => s.Deliver).ToArray();
            }
            foreach (var deliver in receivers)
            {
                try
                {
                    deliver(message);
                }
                catch (Exception)
                {
                    // As in TinyMessenger: a failing subscriber is skipped.
                }
            }
        }
    }
}
