/*
 * Resolves a URL to a local file path and downloads the file in the background when no local copy
 * exists. RequestFilePath checks, in turn, the failed list, an in-memory cache, a file under the
 * files path named by the MD5 of the URL plus an extension, and a local file known to FormEntry.
 * If none of these gives a file, it queues the URI and returns DOWNLOADING. Up to five thread-pool
 * workers drain the shared queue, download each URI through a temporary file, then call every
 * callback registered for it with the path or FAILED. Locks on the lists themselves guard those
 * lists, and downloaderLock guards the worker count.
 */
using LegacyServiceStack.NotForNewDevelopment.HttpUtils;
using ServiceStack;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Synotec.Mobile.Models;
using Synotec.Mobile.Utils;
using Synotec.Common.Utils;

namespace Synotec.Mobile.Workers
{
    public static class FileLoader
    {
        /// <summary>
        /// Number of running worker loops; workers and QueueRequest change it under downloaderLock,
        /// and MAXTHREADS caps it.
        /// </summary>
        private static int downloaderCount;
        private static object downloaderLock;
        /// <summary>
        /// URIs whose download failed for good; RequestFilePath returns FAILED for them at once
        /// until AddFileToCache stores a file for the URI.
        /// </summary>
        private static List<Uri> failedDownloads;
        /// <summary>
        /// URIs that are queued or being downloaded, so a second request only adds its callback
        /// instead of starting a second download; Download removes the URI when it ends either way.
        /// </summary>
        private static List<Uri> pendingDownloads;
        /// <summary>
        /// Callbacks waiting on each URI; a worker takes the list out and calls each callback once
        /// after the download.
        /// </summary>
        private static Dictionary<Uri, List<Action<string, string>>> callbacks;
        private const int MAXTHREADS = 5;

        public const string FAILED = "FAILED";
        public const string DOWNLOADING = "DOWNLOADING";
        /// <summary>
        /// Maps a URI to its local path, created with concurrency level 1 and initial capacity 20;
        /// RequestFilePath checks that the file still exists before using an entry.
        /// </summary>
        private static ConcurrentDictionary<Uri, string> cache;
        private static ConcurrentQueue<Uri> requestQueue;
        /// <summary>
        /// Flags for each URI: Item1 is allowRetryOnFailure and Item2 is noCache, set when the URI
        /// is queued and removed when a worker takes it.
        /// </summary>
        private static ConcurrentDictionary<Uri, Tuple<bool, bool>> requestFlags;

        static FileLoader()
        {
            downloaderLock = new object();
            failedDownloads = new List<Uri>();
            pendingDownloads = new List<Uri>();
            callbacks = new Dictionary<Uri, List<Action<string, string>>>();
            cache = new ConcurrentDictionary<Uri, string>(1, 20);
            requestQueue = new ConcurrentQueue<Uri>();
            requestFlags = new ConcurrentDictionary<Uri, Tuple<bool, bool>>();
            Initialise();
        }

        public static void Initialise()
        {
            // Empties the cache and the queue and sets the worker count to zero; the failed,
            // pending, callback and flag collections are left as they are.
            cache.Clear();
            Uri res;
            while (requestQueue.TryDequeue(out res))
            ;
            downloaderCount = 0;
        }

        public static bool IsAsset(string path)
        {
            // Case-insensitive prefix check; a null path gives false.
            return path?.StartsWithIgnoreCase("Assets/") == true;
        }
        
        public static string GetCustomIconPathIfExists(string iconName)
        {
            var path = GetCustomIconPath(iconName);
            // Returns the path only when that file exists, otherwise null.
            return path != null && AppConfig.FileSystem.FileExists(path) ? path : null;
        }

        public static string GetCustomIconPath(string iconName)
        {
            // Null when there is no name or no user root. A name not ending in .png, compared
            // case-insensitively, gets it added: star becomes star.png, while Star.PNG is kept as
            // it is.
            if (string.IsNullOrEmpty(iconName) || AppConfig.FileSystem.UserRoot == null)
            {
                return null;
            }
            if (!iconName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                iconName += ".png";
            }
            return Path.Combine(AppConfig.IconsPath, iconName);
        }
        
        /// <summary>
        /// Returns FAILED, a local path, null for a file URI with no file at its path, or
        /// DOWNLOADING. Only DOWNLOADING means the callback will be called later; with any other
        /// result the callback is never stored.
        /// </summary>
        public static string RequestFilePath(string url, Action<string, string> callback = null, bool allowRetryOnFailure = false, bool noCache = false)
        {
            if (!url.HasValue())
            {
                return FAILED;
            }

            Uri uri = null;
            try
            {
                uri = new Uri(url);
            }
            catch (Exception)
            {
                return FAILED;
            }

            LogDebug("..requested: " + uri.AbsoluteUri);

            // Failed URIs are checked before the cache, so no cached path is returned once a URI
            // is marked failed.
            lock (failedDownloads)
            {
                if (failedDownloads.Any(u => u == uri))
                {
                    return FAILED;
                }
            }

            // is in cache
            if (!noCache && cache.TryGetValue(uri, out var filePath))
            {
                if (AppConfig.FileSystem.FileExists(filePath))
                {
                    return filePath;
                }
            }

            //is downloaded ext
            var ext = GetFileExtension(uri);
            var uriFilePath = ext.HasValue()
                ? GetRequestedFilePathForUri(uri) + "." + ext
                : GetRequestedFilePathForUri(uri);

            if (AppConfig.FileSystem.FileExists(uriFilePath))
            {
                if (!noCache)
                {
                    AddToCache(uri, uriFilePath);
                }

                return uriFilePath;
            }
            
            // A file URI maps to its own local path, which was checked just above; if that file is
            // missing there is nothing to download.
            if (uri.IsFile)
            {
                return null;
            }

            // A file that FormEntry knows for this URL is copied to the files path, with the
            // source kept, and its own path is returned.
            var localFilePath = FormEntry.GetFilePathFromUrl(uri.AbsoluteUri);
            if (localFilePath.HasValue())
            {
                AddFileToCache(uri, localFilePath, uriFilePath, false, noCache);
                return localFilePath;
            }
            else
            {
                // if not then queue request, return the DOWNLOADING flag and wait for the callback
                QueueRequest(uri, callback, allowRetryOnFailure, noCache);
                return DOWNLOADING;
            }
        }

        private static string GetRequestedFilePathForUri(Uri uri)
        {
            // The same absolute URL always maps to the same file name, so later requests find a
            // download on disk, even after the cache is cleared.
            return uri.IsFile 
                ? uri.LocalPath 
                : Path.Combine(AppConfig.FilesPath, uri.AbsoluteUri.MD5());
        }

        /// <summary>
        /// Bad URLs are ignored. Besides the cache entry, the file is copied to the URL's place in
        /// the files path so that it outlasts ClearCache and Initialise.
        /// </summary>
        public static void AddToCache(string url, string filePath)
        {
            try
            {
                var uri = new Uri(url);
                AddToCache(uri, filePath);
                AddToFilesDirectory(uri, filePath);
            }
            catch { }
        }

        private static void AddToFilesDirectory(Uri uri, string filePath)
        {
            try
            {
                // Does nothing for a missing source file or for a file URI, whose path is its own
                // local path; any error is swallowed.
                if (!filePath.HasValue() || !AppConfig.FileSystem.FileExists(filePath))
                {
                    return;
                }

                if (uri.IsFile)
                {
                    return;
                }

                var ext = GetFileExtension(uri);
                var uriFilePath = ext.HasValue()
                    ? GetRequestedFilePathForUri(uri) + "." + ext
                    : GetRequestedFilePathForUri(uri);

                AppConfig.FileSystem.FileCopy(filePath, uriFilePath);
            }
            catch { }
        }

        public static void AddToCache(Uri uri, string filePath)
        {
            // Removing first makes this replace any existing entry for the URI.
            cache.TryRemove(uri, out var _);
            cache.TryAdd(uri, filePath);
        }

        public static void ClearCache()
        {
            cache?.Clear();
        }

        private static void QueueRequest(Uri uri, Action<string, string> callback, bool allowRetryOnFailure, bool noCache)
        {
            // The callback is stored even when the URI is already pending, so every caller waiting
            // on one download is notified when it ends.
            if (callback != null)
            {
                lock (callbacks)
                {
                    if (callbacks.TryGetValue(uri, out var callbackList))
                    {
                        callbackList.Add(callback);
                    }
                    else
                    {
                        callbackList = new List<Action<string, string>> {callback};
                        callbacks.Add(uri, callbackList);
                    }
                }
            }

            lock (pendingDownloads)
            {
                // Only the first request for a URI queues it, and its flags apply until that
                // download ends.
                if (pendingDownloads.Any(u => u == uri))
                {
                    return;
                }

                pendingDownloads.Add(uri);
                requestFlags[uri] = Tuple.Create(allowRetryOnFailure, noCache);
                requestQueue.Enqueue(uri);
            }

            LogDebug("----queued " + GetFileName(uri.AbsoluteUri));

            var downloaderId = 0;
            lock (downloaderLock)
            {
                // At the limit no worker is started; the running workers take the new URI from the
                // queue.
                if (downloaderCount >= MAXTHREADS)
                {
                    return;
                }

                downloaderId = ++downloaderCount;
            }

            // Each queued URI carries its own retry and noCache flags; the ones passed here are
            // only used when a URI has none recorded.
            ThreadPool.QueueUserWorkItem(a =>
            {
                var keepRunning = true;
                while (keepRunning)
                {
                    try
                    {
                        RunFileDownloader(downloaderId, allowRetryOnFailure, noCache);
                    }
                    catch (Exception e)
                    {
                        keepRunning = false;
                        LogDebug("ThreadPool.QueueUserWorkItem: " + e.Message);
                    }
                    finally
                    {
                        // QueueRequest enqueues before it takes downloaderLock. A URI queued while
                        // a worker exits is therefore either seen here as a non-empty queue, or it
                        // finds the count already lowered and starts a new worker. An exception
                        // also ends the loop.
                        lock (downloaderLock)
                        {
                            keepRunning = keepRunning && !requestQueue.IsEmpty;
                            if (!keepRunning)
                            {
                                downloaderCount--;
                            }
                        }
                    }
                }
            });
        }

        private static string GetFileName(string uri)
        {
            try
            {
                if (uri.Length <= 0)
                {
                    return "null";
                }

                var pos1 = uri.LastIndexOf("/") + 1;

                var pos2 = uri.LastIndexOf(".");
                if (pos2 == -1 || pos2 <= pos1)
                {
                    pos2 = uri.Length - 1;
                }

                return uri.Substring(pos1, pos2 - pos1);
            }
            catch
            {
                return "GetFilename broke :(";
            }
        }

        private static bool Download(Uri uri, string toFilePath, bool allowRetryOnFailure, bool noCache)
        {
            LogDebug("----dwnld " + GetFileName(uri.AbsoluteUri));

            try
            {
                // ---- start download
                var tempFilePath = toFilePath + ".tmp";
                int bytes;
                var buffer = new byte[1048576];
                var webclient = new WebDownload(30000);
                webclient.Headers.Add("User-Agent: Mozilla/5.0 (Windows NT 6.1) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/41.0.2228.0 Safari/537.36");
                using (var input = webclient.OpenRead(uri))
                {
                    using (var output = AppConfig.FileSystem.FileOpen(tempFilePath, FileMode.Create))
                    {
                        while ((bytes = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            output.Write(buffer, 0, bytes);
                        }
                        output.Flush();
                        output.Close();
                    }
                }

                AddFileToCache(uri, tempFilePath, toFilePath, true, noCache);
                return true;
            }
            catch (Exception e)
            {
                LogDebug($"Problem with {uri}: {e.Message}");

                // On a not-found error, a local file that FormEntry knows for the URL is used
                // instead and counts as success.
                if (e.IsNotFound())
                {
                    var filePath = FormEntry.GetFilePathFromUrl(uri.AbsoluteUri);
                    if (filePath.HasValue())
                    {
                        AddFileToCache(uri, filePath, toFilePath, false, noCache);
                        return true;
                    }
                }

                // With retries allowed the URI is not marked failed, so a later request queues it
                // again; a URI already in the list is not added twice.
                if (allowRetryOnFailure || failedDownloads.Any(u => u == uri))
                {
                    return false;
                }

                // A URL containing the base name, up to the first dot, of a file still pending
                // upload is not marked failed either.
                var pendingUploadFiles = FileUploader.GetPendingUploadFiles();
                if (pendingUploadFiles.Any(f => uri.AbsoluteUri.Contains(Path.GetFileName(f).Split('.')[0])))
                {
                    return false;
                }

                // From here on RequestFilePath returns FAILED for this URI without trying again.
                lock (failedDownloads)
                {
                    failedDownloads.Add(uri);
                }
                
                return false;
            }
            finally
            {
                // Runs on success and on failure, so a later request can queue the URI again.
                lock (pendingDownloads) pendingDownloads.Remove(uri);
            }
        }

        private static void AddFileToCache(Uri uri, string fromPath, string toPath, bool deleteFrom, bool noCache)
        {
            // The destination is deleted and then copied over. The source is deleted only when the
            // caller asks, as Download does for its temporary file. Storing a file also clears the
            // URI from the failed list.
            if (AppConfig.FileSystem.FileExists(toPath))
            {
                AppConfig.FileSystem.FileDelete(toPath);
            }

            AppConfig.FileSystem.FileCopy(fromPath, toPath);
            if (deleteFrom)
            {
                AppConfig.FileSystem.FileDelete(fromPath);
            }

            lock (failedDownloads)
            {
                failedDownloads.RemoveAll(u => u == uri);
            }
            
            if (!noCache)
            {
                AddToCache(uri, toPath);
            }
        }

        private static void RunFileDownloader(int downloaderId, bool allowRetryOnFailure, bool noCache)
        {
            LogDebug("________start " + downloaderId);
            try
            {
                while (true)
                {
                    Uri uri = null;
                    // Ends this run once the queue is empty; the caller's loop decides whether the
                    // worker stops.
                    if (!requestQueue.TryDequeue(out uri))
                        break;

                    if (uri == null)
                    {
                        break;
                    }

                    var ext = GetFileExtension(uri);
                    var filePath = ext.HasValue()
                        ? GetRequestedFilePathForUri(uri) + "." + ext
                        : GetRequestedFilePathForUri(uri);

                    // Uses the flags stored when the URI was queued; the worker's own arguments
                    // apply only when none were stored.
                    var flags = requestFlags.TryRemove(uri, out var uriFlags) ? uriFlags : Tuple.Create(allowRetryOnFailure, noCache);
                    var success = Download(uri, filePath, flags.Item1, flags.Item2);
                    // notify all callbacks
                    List<Action<string, string>> cbs = null;
                    // The list is taken out under the lock and called outside it, so the lock is
                    // not held while callbacks run; a callback added after this point waits for a
                    // new download.
                    lock (callbacks)
                    {
                        if (callbacks.ContainsKey(uri))
                        {
                            cbs = callbacks[uri];
                            callbacks.Remove(uri);
                        }
                    }
                    // Each callback gets the file path or FAILED, plus the URL as it was
                    // originally given.
                    if (cbs.HasValues()) cbs.ForEach(cb => cb?.Invoke(success ? filePath : FAILED, uri.OriginalString));
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("CRITICAL: should have never happened {0}", e);
            }

            LogDebug("________end  " + downloaderId);
        }

        private static string GetFileExtension(Uri httpUri)
        {
            try
            {
                // Only http and https URLs get an extension; any other scheme gets an empty
                // string, so its file path has none added.
                if (httpUri == null || !httpUri.Scheme.In(Uri.UriSchemeHttp, Uri.UriSchemeHttps))
                {
                    return string.Empty;
                }
        
                var contentType = string.Empty;
                // Extension taken from the URL path with any query cut off; it is used only if
                // SharedUtils.MimeTypes has it as a key, compared ignoring case.
                var ext = Path.GetExtension(httpUri.ToString().ToValidFileName())?.Split('?')?[0]?.Replace(".", "");
                if (ext.HasValue())
                {
                    var extType = SharedUtils.MimeTypes.FirstOrDefault(x => x.Key.FastEqualsIgnoreCase(ext)).Key != null;
                    if (extType)
                    {
                        return ext;
                    }
                }
                var urlString = httpUri.ToString();
                try
                {
                    // Otherwise the content type comes from a HEAD request, or from a full GET
                    // when HEAD throws a WebException.
                    urlString.HeadFromUrl(accept: "*/*", requestFilter: null, responseFilter: r => contentType = r.ContentType);
                }
                catch (WebException)
                {
                    urlString.GetStringFromUrl(accept: "*/*", requestFilter: null, responseFilter: r => contentType = r.ContentType);
                }

                // Maps the content type back to the first MimeTypes key with that value; with no
                // match the default entry's key is returned, and with no content type an empty
                // string. Any error gives an empty string.
                return contentType.HasValue() ? SharedUtils.MimeTypes.FirstOrDefault(x => x.Value.FastEqualsIgnoreCase(contentType)).Key : contentType;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void LogDebug(string message)
        {
            AppConfig.Logger.Debug(message);
        }
    }
}
