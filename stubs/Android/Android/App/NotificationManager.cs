// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using Android.StandIn;

namespace Android.App
{
    /// <summary>
    /// Posts notifications. Each one posted on a channel the app created is kept in <see cref="Host.Notifications"/>;
    /// one on an unknown channel is dropped, as from Android 8 on.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

        internal NotificationManager()
        {
        }

        /// <summary>Creates the channel, or renames an existing one (its importance stays).</summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            if (channel == null)
                throw new System.ArgumentNullException(nameof(channel));
            lock (channels)
            {
                if (channels.TryGetValue(channel.Id, out var existing))
                    existing.Name = channel.Name;
                else
                    channels[channel.Id] = channel;
            }
        }

        /// <summary>Shows the notification under the id (in place of one shown with the same id).</summary>
        public void Notify(int id, Notification notification)
        {
            if (notification == null)
                throw new System.ArgumentNullException(nameof(notification));
            lock (channels)
                if (notification.ChannelId == null || !channels.ContainsKey(notification.ChannelId))
                    return;
            Host.NotificationPosted(id, notification.Title, notification.Text);
        }
    }
}
