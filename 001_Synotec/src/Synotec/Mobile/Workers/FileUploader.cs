/*
 * Splits local files into numbered ".partN" files in an uploads folder and posts each part to the
 * API upload endpoint, deleting the part once the server accepts it. AddToUploads creates the
 * parts. UploadAll loops, taking up to two eligible part paths per round from
 * GetNextUploadFilePaths and uploading them in parallel through UploadPart, until no eligible part
 * remains or Stop is called. A failed part is time-stamped in a shared failure log and skipped for
 * one minute. Initialise must run before uploading so the folder exists and UploadUrl is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
namespace Synotec.Mobile.Workers
{
	public static class FileUploader
	{

		public static readonly string UploadDir = Path.Combine(AppConfig.FileSystem.AppRoot, "uploads");
		/// <summary>
		/// Maps a part path to the time of its last failed upload; GetNextUploadFilePaths hides
		/// entries younger than one minute, and a successful upload removes the entry.
		/// </summary>
		private static readonly ConcurrentDictionary<string, DateTime> _failureLog = new ConcurrentDictionary<string, DateTime>();
		public static string UploadUrl { get; private set; }
		public static bool IsRunning { get; private set; } = false;
		private const int PartUploadRequestTimeout = 60;
		private const int MaxParallel = 2;
		/// <summary>
		/// Set by Stop and checked before each round and before each part; UploadAll clears it both
		/// when it starts and when it ends.
		/// </summary>
		private static bool _isStop = false;
		public static void Initialise()
		{
			AppConfig.FileSystem.DirectoryCreate(UploadDir);
			if(AppConfig.DeviceInfo.OS == Common.DeviceOS.IOS) AppConfig.FileSystem.DirectoryCreate(Path.Combine(AppConfig.FileSystem.TempFilesRoot, "backgrounduploads"));
			SetUploadUrl();
		}
		public static void SetUploadUrl()
		{
			// The {0} placeholder is filled with the part's file name in UploadPart.
			UploadUrl = AppConfig.Settings.ApiServiceUrl + "upload/{0}";
		}
		public static bool HasUploads()
		{
			List<string> filePaths = FileUploader.GetNextUploadFilePaths();
			return (filePaths != null) && (filePaths.Count > 0);
		}
		/// <summary>
		/// Collapses part names to upload names, so "a.pdf.part0" and "a.pdf.part1" both yield
		/// "a.pdf". A name with no ".part" after its first character is kept whole.
		/// </summary>
		public static List<string> GetPendingUploadFiles()
		{
			var result = new List<string>();
			var files = AppConfig.FileSystem.DirectoryList(UploadDir, false);
			if((files == null) || (files.Length == 0)) return result;
			foreach(var file in files)
			{
				string uploadName = file;
				int partIndex = uploadName.LastIndexOf(".part");
				if(partIndex > 0) uploadName = uploadName.Substring(0, partIndex);
				if(!result.Contains(uploadName)) result.Add(uploadName);
			}
			return result;
		}
		public static void Stop()
		{
			_isStop = true;
		}
		public static void UploadAll()
		{
			// Returns at once if a run is already active or no provider is set.
			if(IsRunning || (AppConfig.Provider == null)) return;
			IsRunning = true;
			_isStop = false;
			try
			{
				var list = FileUploader.GetNextUploadFilePaths();
				// Accepted parts are deleted and failed ones are hidden for a minute, so the loop
				// ends once nothing eligible remains in the folder.
				while((list != null) && (list.Count > 0))
				{
					if(FileUploader._isStop) return;
					AppConfig.Logger.Debug(string.Join(",", list.Select(p => Path.GetFileName(p)).ToList()), "UploadAll");
					// Each round uploads at most MaxParallel parts; a stop request breaks the loop
					// before more parts start.
					Parallel.ForEach(list, (part, state) =>
					{
						if(FileUploader._isStop)
						{
							state.Break();
							return;
						}
						FileUploader.UploadPart(part);
					});
					list = FileUploader.GetNextUploadFilePaths();
				}
			}
			finally
			{
				IsRunning = false;
				_isStop = false;
			}
		}
		public static List<string> GetNextUploadFilePaths()
		{
			string[] partFilePaths = AppConfig.FileSystem.DirectoryList(FileUploader.UploadDir, false);
			if((partFilePaths == null) || (partFilePaths.Length == 0)) return null;
			// A part is eligible if it is not in the failure log or it failed more than a minute
			// ago. Sorting by path puts "x.part0" before "x.part1", but "x.part10" sorts before
			// "x.part2". An empty folder gives null, while a folder where every part is filtered
			// out gives an empty list.
			return partFilePaths.Where(f => !FileUploader._failureLog.TryGetValue(f, out var dateTime) || (dateTime < CoreTime.Now.AddMinutes(-1.0))).OrderBy(f => f).Take(MaxParallel).ToList();
		}
		public static void UploadPart(string partPath)
		{
			if(!AppConfig.FileSystem.FileExists(partPath)) return;
			var attachmentName = Path.GetFileName(partPath);
			var postUrl = string.Format(UploadUrl, attachmentName);
			try
			{
				UploadTxResponse response = null;
				// Timeout is 60 seconds, built from ticks.
				using(var client = new ServiceStack.JsonServiceClient() { Timeout = new TimeSpan(PartUploadRequestTimeout * TimeSpan.TicksPerSecond) })
				{
					using(var stream = AppConfig.FileSystem.FileOpen(partPath, System.IO.FileMode.Open))
					{
						response = client.PostFile<UploadTxResponse>(postUrl, stream, attachmentName, "application/octet-stream", "file");
						stream.Close();
					}
				}
				ProcessPartResponse(response, attachmentName, partPath);
			}
			catch(IOException ex) when(ex.Message.Contains("IO_SharingViolation_File"))
			{
				return;
			}
			catch(Exception ex)
			{
				_failureLog.AddOrUpdate(partPath, CoreTime.Now, (key, val) => CoreTime.Now);
				AppConfig.Logger.Error(ex, (Mobile.Models.AppUser)null, false, "UploadPart");
			}
		}
		public static void ProcessPartResponse(UploadTxResponse r, string partName, string partPath)
		{
			// Only a response carrying an error code counts as a failure; a null response, or one
			// with no error code, is handled as success.
			if((r != null) && (r.ResponseStatus != null) && (r.ResponseStatus.ErrorCode != null))
			{
				_failureLog.AddOrUpdate(partPath, CoreTime.Now, (key, val) => CoreTime.Now);
				AppConfig.Logger.Error(r.ResponseStatus.ErrorCode + ": " + r.ResponseStatus.Message, (Mobile.Models.AppUser)null, false, "ProcessPartResponse");
			}
			else
			{
				try
				{
					// An extra success entry is logged only for the listed provider ids, and any
					// exception there is swallowed so cleanup still runs.
					if(AppConfig.Provider != null && AppConfig.Provider.MasterId.In(56227, 58590, 57865) || AppConfig.Provider != null && AppConfig.Provider.Id.In(56227, 58590, 57865, 46626, 71525, 32862))
					{
						AppConfig.Logger.Error($"UploadFile (Parts - ProcessPartResponse) - PartName: {partName}, PartPath: {partPath}, Upload Succeeded", (Mobile.Models.AppUser)null, true, "ProcessPartResponse");
					}
				}
				catch
				{
				}
				if(AppConfig.FileSystem.FileExists(partPath))
				{
					AppConfig.FileSystem.FileDelete(partPath);
				}
				if(AppConfig.DeviceInfo.OS == DeviceOS.IOS)
				{
					// On iOS, a copy with the same part name under the background-uploads temp
					// folder is deleted as well.
					string backgroundPath = Path.Combine(AppConfig.FileSystem.TempFilesRoot, "backgrounduploads", partName);
					if(AppConfig.FileSystem.FileExists(backgroundPath))
					{
						AppConfig.FileSystem.FileDelete(backgroundPath);
					}
				}
				_ = _failureLog.TryRemove(partPath, out _);
				return;
			}
		}
		/// <summary>
		/// Reads sourcePath in chunkSize blocks and writes each block as uploadName.partN in
		/// UploadDir, returning the part names in order. Example: a 2500-byte file with chunkSize
		/// 1000 gives part0 and part1 of 1000 bytes each and part2 of 500 bytes. An empty file
		/// gives no parts.
		/// </summary>
		public static List<string> AddToUploads(string sourcePath, int chunkSize, string uploadName)
		{
			FileStream fileStream = AppConfig.FileSystem.FileOpen(sourcePath, FileMode.Open);
			long length = fileStream.Length;
			long totalRead = 0L;
			byte[] buffer = new byte[chunkSize];
			int partIndex = 0;
			string partPath = "";
			List<string> partNames = new List<string>();
			while(fileStream.Read(buffer, 0, buffer.Length) != 0)
			{
				// totalRead counts whole buffers, so it overshoots on the last chunk. The buffer
				// is trimmed by that amount: 3000 - 2500 = 500 bytes cut, leaving 500.
				totalRead += buffer.Length;
				if(totalRead > length)
				{
					Array.Resize(ref buffer, buffer.Length - (int)(totalRead - length));
				}
				string partName = uploadName + ".part" + partIndex++;
				AppConfig.FileSystem.FileWriteBytes(partPath = Path.Combine(FileUploader.UploadDir, partName), buffer);
				partNames.Add(partName);
			}
			fileStream.Close();
			_ = AppConfig.FileSystem.FileLength(partPath);
			return partNames;
		}
	}
}
