/*
 * Downloads server files in numbered parts and tracks each file with a ".stat" file in
 * DownloadDir. AddToDownloads writes a stat whose parts are all marked ".". DownloadAll repeatedly
 * takes the next stat from GetNextDownloadFilePath, reuses an identical file already fetched in
 * this process if there is one, and otherwise calls DownloadAllParts. That method fetches each
 * pending part, reassembles the file at its destination and deletes the stat. Two pieces of static
 * state carry across passes: a failure log that holds a stat back for a minute, and a map of
 * completed downloads. Initialise must run before any download so that the folder and URL exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

using Android.Content;
using Android.OS;

using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Utils;
using System.IO;

namespace Synotec.Mobile.Workers
{
    public static class FileDownloader
    {
        /// <summary>
        /// Computed when the class is first touched, so AppConfig.FileSystem must already be set by
        /// then.
        /// </summary>
        public static readonly string DownloadDir = Path.Combine(AppConfig.FileSystem.AppRoot, "downloads");

        /// <summary>
        /// Stat file name mapped to the time of its last failure; GetNextDownloadFilePath uses it
        /// to hold that stat back.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _failureLog = new Dictionary<string, DateTime>();

        public static void Initialise()
        {
            AppConfig.FileSystem.DirectoryCreate(DownloadDir);

            SetDownloadUrl();
        }

        public static void SetDownloadUrl()
        {
            DownloadUrl = AppConfig.Settings.ApiServiceUrl + "download?Filename={0}&Partno={1}";
        }

        public static bool HasDownloads()
        {
            var nextFilePath = GetNextDownloadFilePath();

            return nextFilePath != null;
        }

        /// <summary>
        /// This is to show a UI to cancel any of these
        /// </summary>
        public static List<string> GetPendingDownloadFiles()
        {
            // Step 1: Extract distinct filenames (from *.xyz.stat)
            var pendingFilesAll = new List<string>();

            // obtain by a directory listing, since GetNextDownloadFilePath removes from file system files that are to be ignored or in error
            var d = AppConfig.FileSystem.DirectoryList(DownloadDir);
            if (d == null || d.Length == 0)
                return pendingFilesAll;

            foreach (var f1 in d)
            {
                var f = f1;
                // A name without ".stat" is kept whole, so "x.pdf.stat" and "x.pdf" both list as
                // "x.pdf" only once.
                var idx = f.LastIndexOf(".stat");
                if (idx > 0)
                    f = f.Substring(0, idx);

                if (!pendingFilesAll.Contains(f))
                    pendingFilesAll.Add(f);
            }

            return pendingFilesAll;
        }


        public static void DownloadAll()
        {
            // The flag keeps a second call from starting another pass while one runs. The finally
            // block clears it even when a download throws.
            if (IsRunning || AppConfig.Provider == null)
                return;

            IsRunning = true;
            try
            {
                var downloadPath = GetNextDownloadFilePath();
                while (downloadPath != null)
                {
                    AppConfig.Logger.Debug(Path.GetFileName(downloadPath), "DownloadAll");
                    var statFile = FileStat.Get(downloadPath, AppConfig.FileSystem);
                    if (statFile == null)
                    {
                        // A stat that cannot be read is held back for a minute instead of being
                        // retried at once.
                        _failureLog[Path.GetFileName(downloadPath)] = CoreTime.Now;
                        downloadPath = GetNextDownloadFilePath();
                        continue;
                    }

                    // A match needs the same leaf name, ignoring case, and the same byte count.
                    // The default pair returned when nothing matches has a null Key, which makes
                    // alreadyDownloaded false.
                    var alreadyDownload = _DownloadedFiles.FirstOrDefault(val => Path.GetFileName(val.Key).FastEqualsIgnoreCase(Path.GetFileName(statFile.DestinationPath), false));
                    var alreadyDownloadedFilePath = alreadyDownload.Key;
                    var alreadyDownloaded = alreadyDownloadedFilePath.HasValue() && alreadyDownload.Value == statFile.Bytes;
                    if (alreadyDownloaded)
                    {
                        try
                        {
                            // The file is only copied when the destinations differ. Either way the
                            // stat and its parts are removed, so this file is not fetched again.
                            if (alreadyDownloadedFilePath != statFile.DestinationPath)
                            {
                                AppConfig.FileSystem.DirectoryCreate(Path.GetDirectoryName(statFile.DestinationPath));
                                AppConfig.FileSystem.FileCopy(alreadyDownloadedFilePath, statFile.DestinationPath);
                            }

                            statFile.DeleteSelfAndParts(AppConfig.FileSystem);
                        }
                        catch (Exception)
                        {
                            // If the earlier copy has vanished, it is forgotten so the next pass
                            // downloads afresh. Otherwise the stat is held back for a minute.
                            if (!AppConfig.FileSystem.FileExists(alreadyDownloadedFilePath))
                                _DownloadedFiles.Remove(alreadyDownloadedFilePath);
                            else
                                _failureLog[statFile.GetSelfFileName()] = CoreTime.Now;
                        }
                    }

                    if (!alreadyDownloaded)
                        DownloadAllParts(statFile);

                    downloadPath = GetNextDownloadFilePath();
                }
            }
            finally
            {
                IsRunning = false;
            }
        }

		public static string GetNextDownloadFilePath()
		{
			var files = AppConfig.FileSystem.DirectoryList(DownloadDir);
			if (files == null || files.Length == 0)
				return null;

			var statFiles = files.Where(f => f.EndsWith(".stat")).OrderBy(f => f);
            foreach (var statFile in statFiles)
            {
                var name = Path.GetFileName(statFile);
                // A stat that failed at 10:00:00 is skipped at 10:00:30 (the cutoff is 09:59:30)
                // and offered again at 10:01:01. Stats are tried in ordinal name order.
                if (_failureLog.ContainsKey(name) && _failureLog[name] >= CoreTime.Now.AddMinutes(-1))
                    continue; // Get the next file to try its download.
                return statFile;
            }

            return null;
		}

		public static void DownloadAllParts(FileStat statFile)
		{
			try
			{
				// Only parts still marked "." are fetched, so parts finished in an earlier run are
				// not downloaded again. The ToList snapshot lets DownloadPart update PartLog
				// during the loop.
				foreach (var part in statFile.PartLog.Where(p => p.Value == ".").ToList())
					DownloadPart(statFile, part.Key);

				// The stat is re-read from disk to pick up the part entries written by
				// ProcessFileDownload.
				statFile = FileStat.Get(statFile.GetSelfPath(), AppConfig.FileSystem);

				if (statFile.CanReassemble())
				{
					statFile.AssembleFileAndMoveToEntryPath(AppConfig.FileSystem);
					statFile.DeleteSelfAndParts(AppConfig.FileSystem);
					_DownloadedFiles.Add(statFile.DestinationPath, statFile.Bytes);
				}
				else
					throw new Exception("Could not re-assemble stat file");
			}
            catch (Exception e)
            {
                // A connection failure keeps the stat and parts on disk and holds the file back
                // for a minute.
                if (e.IsConnectionFailure())
                {
                    if (!_failureLog.ContainsKey(statFile.GetSelfFileName()))
                        _failureLog.Add(statFile.GetSelfFileName(), CoreTime.Now);
                    else
                        _failureLog[statFile.GetSelfFileName()] = CoreTime.Now;
                    return;
                }

                if (e is WebException)
                {
                    if (((WebException)e).Response is HttpWebResponse httpResponse)
                    {
                        if (httpResponse.StatusCode == HttpStatusCode.NotFound) // 404
                        {
						    // On a 404 the stat is removed and, while attempts are below 5, a new
						    // download is scheduled with the attempt count raised by one. After
						    // that the user is alerted if the task files screen is showing, and
						    // otherwise the failure is logged.
						    statFile.DeleteSelfAndParts(AppConfig.FileSystem);
                            if (statFile.Attempts < 5)
                            {
							    // This code retries downloading later (waiting for and checking network) so that the missing file has enough time to arrive at the server.
							    TransferScheduler.FileDownload(statFile.DestinationPath, statFile.Id, statFile.Type, Models.Transfer.PRIORITY_BG_HIGH, statFile.Attempts + 1);
                            }
						    else if (AppConfig.Navigation.CurrentPresenter is TaskFilesPR taskFilesPr)
						    {
							    // Let User know when we've run out of retries.
							    taskFilesPr.ShowAlert(AppStrings.Current.TaskFileNotFound.FormatSafe(Path.GetFileName(statFile.DestinationPath)));
						    }
						    else
                            {
							    // We can't reasonably expect Users to check logs.
							    AppConfig.Logger.Error($"{statFile.FileName} failed with {statFile.Attempts} attempts. Exception: {e.Message}", null, false, nameof(DownloadAllParts));
                            }
                        }
                        else if (httpResponse.StatusCode == HttpStatusCode.InternalServerError) // 500
                        {
                            // A 500 keeps the stat and only delays its next try by a minute.
                            if (!_failureLog.ContainsKey(statFile.GetSelfFileName()))
                                _failureLog.Add(statFile.GetSelfFileName(), CoreTime.Now);
                            else
                                _failureLog[statFile.GetSelfFileName()] = CoreTime.Now;
                        }
                    }
                }
                else
                {
                    // Any other exception, including failed reassembly, drops the stat and its
                    // parts and logs the error.
                    statFile.DeleteSelfAndParts(AppConfig.FileSystem);
                    AppConfig.Logger.Error(e, null, false, nameof(DownloadAllParts));
                }
            }
        }

		public static void DownloadPart(FileStat statFile, int partNo)
		{
			// DownloadUrl must be set by SetDownloadUrl or Initialise first; the file name goes
			// into the query string escaped.
			var url = string.Format(DownloadUrl, Uri.EscapeDataString(statFile.FileName), partNo);

			using (var httpClient = new WebDownload(60000))
			{
				using (var responseStream = httpClient.OpenRead(new Uri(url)))
				{
					// The response stream is written straight to the part file and disposed with
					// the client.
					ProcessFileDownload(responseStream, statFile, partNo);
				}
			}
		}

		private static void ProcessFileDownload(Stream responseStream, FileStat statFile, int partNo)
		{
			var partPath = statFile.GetPartPath(partNo);
			using (var destStream = AppConfig.FileSystem.FileOpen(partPath, FileMode.Create))
			{
				var read = 0;
				// Copies in 1 MiB chunks until Read returns 0. FileMode.Create overwrites any
				// partial part left by an earlier attempt.
				var downbytes = new byte[1024 * 1024];
				while ((read = responseStream.Read(downbytes, 0, downbytes.Length)) != 0)
				{
					destStream.Write(downbytes, 0, read);
				}
				destStream.Flush();
				destStream.Close();
			}

			//	Log the successful download
			statFile.PartLog[partNo] = "Downloaded " + CoreTime.UtcNow.ToString() + " UTC";
			statFile.WriteToDisk();
		}

		public static void AddToDownloads(string destPath, DownloadTxResponse r, int attempts)
		{
			var statFile = new FileStat
			{
				Bytes = r.Bytes,
				DestinationPath = destPath,
				FileName = r.Filename,
				Id = r.Id,
				Parts = r.Parts,
				ProviderId = AppConfig.Provider.Id,
				Type = r.Type,
				UserId = AppConfig.User.Id,
				PartLog = new Dictionary<int, string>(r.Parts),
				Attempts = attempts,
			};

			// Parts are numbered from 0: with Parts = 3 the log is {0:".", 1:".", 2:"."}.
			for (int i = 0; i < r.Parts; i++)
				statFile.PartLog.Add(i, ".");

			statFile.WriteToDisk();
		}

        public static bool IsRunning { get; private set; }

        private static string DownloadUrl;

        /// <summary>
        /// Destination path mapped to byte count for files completed in this process; it is kept in
        /// memory only and used by DownloadAll to skip repeat downloads.
        /// </summary>
        private static Dictionary<string, long> _DownloadedFiles = new Dictionary<string, long>();
	}
}
