// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.App
{
    /// <summary>A category of notifications the app posts on (id, user-visible name, importance).</summary>
    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; set; }

        public NotificationImportance Importance { get; set; }
    }
}
