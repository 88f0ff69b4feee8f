// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Content;

namespace Android.App
{
    /// <summary>A status-bar notification: its channel, title and text.</summary>
    public class Notification : Java.Lang.Object
    {
        internal Notification(string channelId, string title, string text)
        {
            ChannelId = channelId;
            Title = title;
            Text = text;
        }

        public string ChannelId { get; }

        internal string Title { get; }

        internal string Text { get; }

        /// <summary>
        /// Builds a notification. The icon, tap target, auto-cancel and timeout only matter to a status bar, which the
        /// phone here doesn't draw, so they are taken and left at that.
        /// </summary>
        public class Builder : Java.Lang.Object
        {
            readonly string channelId;
            string title, text;

            public Builder(Context context, string channelId)
            {
                this.channelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                this.text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentIntent(PendingIntent intent) => this;

            public Builder SetAutoCancel(bool autoCancel) => this;

            public Builder SetTimeoutAfter(long durationMs) => this;

            public Notification Build() => new Notification(channelId, title, text);
        }
    }
}
