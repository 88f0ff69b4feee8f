// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Provider
{
    /// <summary>
    /// android.provider.MediaStore, reduced to the Downloads collection. The app imports it with <c>using static</c>,
    /// so nothing else is nested here.
    /// </summary>
    public sealed class MediaStore : Java.Lang.Object
    {
        MediaStore()
        {
        }

        /// <summary>The shared Downloads collection; ContentResolver keeps its rows.</summary>
        public sealed class Downloads : Java.Lang.Object
        {
            Downloads()
            {
            }

            public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/downloads");
        }
    }
}
