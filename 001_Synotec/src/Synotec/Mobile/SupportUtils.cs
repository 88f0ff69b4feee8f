/*
 * Handles support requests from the server to send device state back. UploadAppState reads the
 * request text and picks one of three paths: re-upload a form entry's files, upload named files
 * under the app root, or upload the databases, a directory listing and optionally every
 * instance.xml. Every outgoing file goes through UploadFile, which names it with a
 * provider-user-device prefix and posts it to the API "files" endpoint. Failures are logged or
 * swallowed rather than thrown. UploadMissingFiles schedules uploads of entry files the server
 * reports as missing.
 */
using System;
using System.Collections.Generic;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using System.IO;
using System.Linq;
using Synotec.Mobile.Models;
using Synotec.Mobile.Presenters;
using Synotec.Mobile.Workers;
using Java.Nio.Channels;
using Newtonsoft.Json.Linq;
using NRosa.Core.Model.Condition;
using ServiceStack;

namespace Synotec.Mobile
{
    public static class SupportUtils
    {
        public static List<string> CloneSkipDirs = new List<string>
        {
            "/.cache",
            "/datasources",
	        "/uploads"
		};

		public static void UploadAppState(string dumpRequest, string userDbPath, string appDbPath)
		{
			if (!dumpRequest.HasValue())
				return;

			// The prefix makes each uploaded name unique per provider, user and device, for
			// example "7-42-<device>-app.ldb".
			string fileNameRoot = $"{AppConfig.Provider.Id}-{AppConfig.User.Id}-{AppConfig.User.DeviceIdPlain}-";

			// This prefix test must come before the "|" test, because a request naming several
			// entries ("RETRIEVEENTRY:id1|id2") also contains "|".
			if (dumpRequest.StartsWith("RETRIEVEENTRY:"))
			{
				UploadEntryFiles(dumpRequest);
				return;
			}

			if (dumpRequest.Contains("|"))
			{
				UploadSpecifiedFiles(dumpRequest, fileNameRoot);
				return;
			}

			UploadAppInfo(dumpRequest, fileNameRoot, userDbPath, appDbPath);
		}

		/// <summary>
		/// Sends the ".copy" snapshot of each database rather than the live file. It also sends the
		/// same path with "ldb" turned into "db" when that file exists. A listing of the whole app
		/// root is uploaded as well, and in RETRIEVEALLINSTANCEXMLS mode every instance.xml found
		/// is uploaded too.
		/// </summary>
		private static void UploadAppInfo(string dumpRequest, string fileNameRoot, string userDbPath, string appDbPath)
		{
			string fileName = fileNameRoot + Path.GetFileName(userDbPath);
			UploadFile(userDbPath + ".copy", fileName);
			string oldUserDbPath = userDbPath.Replace("ldb", "db");
			if (AppConfig.FileSystem.FileExists(oldUserDbPath))
				UploadFile(oldUserDbPath, fileName.Replace("ldb", "db"));

			fileName = fileNameRoot + Path.GetFileName(appDbPath);
			UploadFile(appDbPath + ".copy", fileName);
			string oldAppDbPath = appDbPath.Replace("ldb", "db");
			if (AppConfig.FileSystem.FileExists(oldAppDbPath))
				UploadFile(oldAppDbPath, fileName.Replace("ldb", "db"));

			var entryPaths = new List<string>();
			// The listing indents two spaces per depth level and prefixes directories with "/".
			// Every instance.xml path met along the way is collected for the step at the end.
			string dirlist = AppConfig.FileSystem.AppRoot + "\n";
			DirRecurse(AppConfig.FileSystem.AppRoot,
				(l, f) =>
				{
					dirlist += new string(' ', l * 2) + Path.GetFileName(f) + "\n";
					if (Path.GetFileName(f) == "instance.xml")
						entryPaths.Add(f);
				},
				(l, d) => { dirlist += new string(' ', l * 2) + "/" + Path.GetFileName(d) + "\n"; });

			AppConfig.FileSystem.DirectoryCreate(AppConfig.FileSystem.TempFilesRoot);
			var dirListingPath = Path.Combine(AppConfig.FileSystem.TempFilesRoot, "dirlisting.txt");
			// The listing is written to a temporary file because UploadFile only sends from a
			// path. The file is deleted after upload.
			AppConfig.FileSystem.FileWriteText(dirListingPath, dirlist, false);
			fileName = fileNameRoot + "dirlisting.txt";
			UploadFile(dirListingPath, fileName);
			AppConfig.FileSystem.FileDelete(dirListingPath);

			// Any other request text stops here, after the databases and listing have been sent.
			if (!dumpRequest.FastEqualsIgnoreCase("RETRIEVEALLINSTANCEXMLS", false))
				return;

			foreach (var path in entryPaths)
			{
				// Each file is named after its entry folder, so ".../abc/instance.xml" is uploaded
				// as prefix + "entries__abc__instance.xml".
				fileName = fileNameRoot + "entries__" + Path.GetFileName(Path.GetDirectoryName(path)) + "__instance.xml";
				UploadFile(path, fileName);
			}
		}

		private static void UploadSpecifiedFiles(string dumpRequest, string fileNameRoot)
		{
			// Everything before the first "|" is ignored. The rest is split on "|" into paths
			// relative to the app root, and empty segments are kept.
			var fileRequestUris = dumpRequest.Substring(dumpRequest.IndexOf("|") + 1).Split(new[] { "|" }, StringSplitOptions.None);
			foreach (var pathQualifier in fileRequestUris)
			{
				var fullPath = Path.Combine(AppConfig.FileSystem.AppRoot, pathQualifier);
				// Paths that resolve outside the app root are skipped. This covers ".." segments
				// and absolute paths, since Path.Combine returns an absolute second argument
				// unchanged.
				if (!IsWithinAppRoot(fullPath))
					continue;
				// The first path segment is dropped and the remaining separators become "__", so
				// "files/a/b.txt" is uploaded as prefix + "a__b.txt".
				var fileName =
					fileNameRoot +
					pathQualifier.Substring(pathQualifier.IndexOf("/") + 1).Replace("/", "__");
				var leafPathComponent = Path.GetFileName(fullPath);

				if (leafPathComponent.StartsWith("*"))  // If the file name starts with '*', then send all files that match the mask.
				{
					fileName = fileName.Replace(leafPathComponent, string.Empty);
					// A leaf beginning with '*' lists its directory and uploads each listed file.
					// Each is named with the stripped prefix plus its own leaf. The second
					// argument only tells DirectoryList whether the mask is exactly "*.*".
					var matchingFiles = AppConfig.FileSystem.DirectoryList(Path.GetDirectoryName(fullPath), leafPathComponent == "*.*");
					if (matchingFiles != null)
						foreach (var matchingFile in matchingFiles)
						{
							var matchingFileLeaf = Path.GetFileName(matchingFile);
							var matchingFileName = fileName + matchingFileLeaf;
							UploadFile(matchingFile, matchingFileName);
						}
				}
				else
				{
					UploadFile(fullPath, fileName);
				}
			}
		}

		private static bool IsWithinAppRoot(string path)
		{
			var appRoot = AppConfig.FileSystem.AppRoot;
			// Both paths are normalised and end with a separator, so "/app/rootX" does not count
			// as inside "/app/root", while the root itself does. An empty app root is resolved
			// against the current directory.
			var root = Path.GetFullPath(string.IsNullOrEmpty(appRoot) ? "." : appRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return full.StartsWith(root, StringComparison.Ordinal);
		}

		/// <summary>
		/// Depth-first walk: files at each level are reported before subdirectories, and each
		/// directory is reported before its own contents.
		/// </summary>
		private static void DirRecurse(string sDir, Action<int, string> fileAction, Action<int, string> dirAction, int recurseLevel = 0)
		{
			try
			{
				var files = Directory.GetFiles(sDir);
				foreach (var f in files)
				{
					fileAction(recurseLevel, f);
				}
				string[] dirs = Directory.GetDirectories(sDir);

				foreach (var d in dirs)
				{
					dirAction(recurseLevel, d);
					DirRecurse(d, fileAction, dirAction, recurseLevel + 1);
				}
			}
			catch (Exception ex)
			{
				// An unreadable directory ends the walk of that branch only; the error text is
				// passed to fileAction in place of a file path.
				fileAction(recurseLevel, "ERROR: " + ex.Message + "\n");
			}
		}

		private static void UploadFile(string fromFilePath, string toFileName)
		{
			// Currently used only for support utils.
			try
			{
				string uploadUrl = string.Empty;
				var encAccessKey = ServiceAccess.MakeAccessKey(AppConfig.Provider.Id);
				JsonServiceClient client = new JsonServiceClient { Timeout = new TimeSpan(0, 0, 30) };
				// With this flag the access key travels in a header; otherwise it goes in the
				// query string. The provider id is sent in the query either way.
				if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.ApiHeaderAccessKeys))
				{
					client.Headers.Add("AccessKey", encAccessKey);
					uploadUrl = AppConfig.Settings.ApiServiceUrl + "files/" + TransferType.AppStateUp + "/" + toFileName + "?providerid=" + AppConfig.Provider.Id;
				}
				else
					uploadUrl = AppConfig.Settings.ApiServiceUrl + "files/" + TransferType.AppStateUp + "/" + toFileName + "?accessKey=" + encAccessKey + "&providerid=" + AppConfig.Provider.Id;
				// The key is masked so that the logged URL does not contain it.
				AppConfig.Logger.Debug(encAccessKey.HasValue() ? uploadUrl.Replace(encAccessKey, "***") : uploadUrl, "UploadFile");
				using (var inputStream = AppConfig.FileSystem.FileOpen(fromFilePath, FileMode.Open))
				{
					// Posted as an octet-stream form field named "file" with a 30-second client
					// timeout. A server error code is logged, not thrown, and so is any exception.
					var fileResponse = client.PostFile<FileTxResponse>(uploadUrl, inputStream, toFileName, "application/octet-stream", "file");
					inputStream.Close();
					if (fileResponse != null && fileResponse.ResponseStatus != null && fileResponse.ResponseStatus.ErrorCode != null)
						AppConfig.Logger.Error("WebServiceCaller.UploadFile",
							new Exception(fileResponse.ResponseStatus.ErrorCode + ": " + fileResponse.ResponseStatus.Message));
				}
			}
			catch (Exception e)
			{
				AppConfig.Logger.Error("WebServiceCaller.UploadFile", e);
			}
		}

		private static void UploadEntryFiles(string dumpRequest)
		{
			// The "RETRIEVEENTRY:" marker is removed and the remainder is split on "|" into entry
			// ids.
			var entryIdStrs = dumpRequest.Replace("RETRIEVEENTRY:", string.Empty).Split(new[] { "|" }, StringSplitOptions.None);
			foreach (var entryIdStr in entryIdStrs)
			{
				try
				{
					// Text that is not a GUID is skipped, and an exception for one id does not
					// stop the others.
					if (!Guid.TryParse(entryIdStr, out var entryId))
						continue;

					// With local chunking enabled, uploads are scheduled for the first valid id
					// only, and the loop then stops.
					if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.FileAppLocalChunking))
					{
						var entry = FormEntry.Get(entryId);
						TransferScheduler.InitEntryFileUploads(entryId, entry.ProviderId, TransactionTypes.UploadFile);
						break; // Causes back-to-back consecutive transfer process runs.
					}

					var entryDir = FormEntry.GetDataDirectory(entryId);
					var files = FormEntry.GetFileList(entryId);
					TransferScheduler.EntryFileUploadBackCompat(files, entryId, AppConfig.Provider.Id, entryDir, TransactionTypes.UploadFile);
				}
				catch (Exception)
				{
				}
			}
		}

		public static void UploadMissingFiles(List<MissingFileRequest> missingFileRequests)
		{
			// The try sits outside the loop, so one failing request silently abandons the rest.
			try
			{
				foreach (var request in missingFileRequests.Where(r => r.FileNames.HasValues())) // Ignore any empty requests coming from the Director.
				{
					// With local chunking, only the first non-empty request is scheduled and the
					// method returns. Without it, every request is scheduled.
					if (AppConfig.IsFeatureEnabled(MobileFeatureFlag.FileAppLocalChunking))
					{
						var entry = FormEntry.Get(request.EntryId);
						TransferScheduler.InitEntryFileUploads(request.EntryId, entry.ProviderId, TransactionTypes.UploadFile, request.FileNames); // Causes back-to-back consecutive transfer process runs.
						AppConfig.User.CompletedFileRequests.AddRange(request.FileNames); // So that a missing file is not repeatedly returned by UploadEntry.
						return;
					}

					var entryDir = FormEntry.GetDataDirectory(request.EntryId);
					TransferScheduler.EntryFileUploadBackCompat(request.FileNames, request.EntryId, AppConfig.Provider.Id, entryDir, TransactionTypes.UploadFile);
					// Recording the names marks these requests as handled, so they are not queued
					// again.
					AppConfig.User.CompletedFileRequests.AddRange(request.FileNames);
				}
			}
			catch (Exception)
			{
			}
		}
    }
}
