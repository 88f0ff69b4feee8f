// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.OS
{
    /// <summary>Shared storage folders, all under DATA/external (see Android.StandIn.Host.DataDirectory).</summary>
    public class Environment : Java.Lang.Object
    {
        public static string DirectoryDownloads => "Download";

        public static string DirectoryDocuments => "Documents";

        public static string DirectoryPictures => "Pictures";

        public static string DirectoryDcim => "DCIM";

        public static string DirectoryMovies => "Movies";

        public static string DirectoryMusic => "Music";

        public static string MediaMounted => "mounted";

        public static string ExternalStorageState => MediaMounted;

        public static Java.IO.File ExternalStorageDirectory => Dir("");

        public static Java.IO.File DataDirectory => new Java.IO.File(Android.StandIn.Host.DataDirectory);

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => Dir(type ?? "");

        static Java.IO.File Dir(string type)
        {
            var path = System.IO.Path.Combine(Android.StandIn.Host.DataDirectory, "external", type);
            // Creates the folder on each call, unlike Android, which returns the path without
            // making sure it exists.
            System.IO.Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }
    }
}
