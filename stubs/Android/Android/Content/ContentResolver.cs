// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.IO;
using Android.StandIn;

namespace Android.Content
{
    /// <summary>
    /// Content providers, reduced to what the app does with them: rows inserted under a collection Uri become files
    /// in DATA/content/(collection path)/ named by their display name (and relative path), opened for writing by their
    /// content Uri; file:// Uris open the file itself.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();

        readonly Dictionary<string, string> rows = new Dictionary<string, string>();
        int nextRow;

        internal ContentResolver()
        {
        }

        string CollectionFolder(Android.Net.Uri collection)
        {
            var rel = ((collection.Authority ?? "") + "/" + (collection.Path ?? "")).Trim('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(Host.DataDirectory, "content", rel);
        }

        public Android.Net.Uri Insert(Android.Net.Uri url, ContentValues values)
        {
            if (url == null)
                return null;
            var name = values?.GetAsString("_display_name") ?? ("item" + (nextRow + 1));
            var relative = values?.GetAsString("relative_path") ?? "";
            var folder = Path.Combine(CollectionFolder(url), relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(folder);
            lock (rows)
            {
                var uri = Android.Net.Uri.Parse(url.ToString().TrimEnd('/') + "/" + (++nextRow));
                rows[uri.ToString()] = Path.Combine(folder, name);
                return uri;
            }
        }

        /// <summary>Deletes the row (its file) or, for a collection Uri, the rows whose display name the selection names.</summary>
        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs)
        {
            if (url == null)
                return 0;
            lock (rows)
            {
                if (rows.TryGetValue(url.ToString(), out var path))
                {
                    rows.Remove(url.ToString());
                    if (System.IO.File.Exists(path))
                    {
                        System.IO.File.Delete(path);
                        return 1;
                    }
                    return 0;
                }
            }
            int deleted = 0;
            var folder = CollectionFolder(url);
            if (Directory.Exists(folder) && selectionArgs != null)
                foreach (var arg in selectionArgs)
                    foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        if (Path.GetFileName(f) == arg)
                        {
                            System.IO.File.Delete(f);
                            deleted++;
                        }
            return deleted;
        }

        public Stream OpenOutputStream(Android.Net.Uri uri)
        {
            var path = PathOf(uri) ?? throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return System.IO.File.Create(path);
        }

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            var path = PathOf(uri);
            if (path == null || !System.IO.File.Exists(path))
                throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            return System.IO.File.OpenRead(path);
        }

        string PathOf(Android.Net.Uri uri)
        {
            if (uri == null)
                return null;
            if (uri.Scheme == "file")
                return uri.Path;
            lock (rows)
                return rows.TryGetValue(uri.ToString(), out var p) ? p : null;
        }
    }
}
