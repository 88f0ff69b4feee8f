// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android
{
    /// <summary>Manifest names.</summary>
    public sealed class Manifest
    {
        /// <summary>Permission names.</summary>
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Camera = "android.permission.CAMERA";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string Internet = "android.permission.INTERNET";
        }
    }
}
