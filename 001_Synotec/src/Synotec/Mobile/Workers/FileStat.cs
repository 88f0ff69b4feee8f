/*
 * Tracks one chunked download as a record serialized to a ".stat" file that sits beside its
 * ".partN" files in FileDownloader.DownloadDir. Get reads and deserializes that record, and
 * WriteToDisk writes it back through the global file system. CanReassemble inspects PartLog,
 * AssembleFileAndMoveToEntryPath joins the part files into DestinationPath, and DeleteSelfAndParts
 * removes the part files and the record. Every path is built from FileName, so FileName must be
 * set before any of them is used.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Common.Utils;
using Synotec.Mobile.Abstraction;
using Synotec.Mobile.Models;
using Synotec.Mobile.Utils;
using ServiceStack.Text;
namespace Synotec.Mobile.Workers
{
	public class FileStat
	{
		public Guid Id { get; set; }
		public int ProviderId { get; set; }
		public string FileName { get; set; }
		public string DestinationPath { get; set; }
		public int Parts { get; set; }
		public long Bytes { get; set; }
		public TransferType Type { get; set; }
		public int UserId { get; set; }
		public Dictionary<int,string> PartLog { get; set; }
		public int Attempts { get; set; }
		public string GetSelfFileName() => Path.GetFileName(GetSelfPath());
		public string GetPartPath(int part) => Path.Combine(FileDownloader.DownloadDir, FileName + ".part" + part);
		public string GetSelfPath() => Path.Combine(FileDownloader.DownloadDir, FileName + ".stat");
		/// <summary>
		/// Example: PartLog {0:"x", 1:"."} gives false because part 1 holds "."; an empty PartLog
		/// gives true.
		/// </summary>
		public bool CanReassemble() => PartLog.All(kv => kv.Value != ".");
		/// <summary>
		/// Returns null when no record exists; statFileName is joined to DownloadDir, so pass a
		/// bare name such as the one GetSelfFileName returns.
		/// </summary>
		public static FileStat Get(string statFileName, FileSystemBase fileSystem)
		{
			var statPath = Path.Combine(FileDownloader.DownloadDir, statFileName);
			if(!fileSystem.FileExists(statPath)) return null;
			var statText = fileSystem.FileReadText(statPath, false, false);
			var stat = TypeSerializer.DeserializeFromString<FileStat>(statText);
			return stat;
		}
		public void AssembleFileAndMoveToEntryPath(FileSystemBase fileSystem)
		{
			var folderPath = Path.GetDirectoryName(DestinationPath);
			fileSystem.DirectoryCreate(folderPath);
			// FileMode.Create truncates any existing destination file before the parts are
			// appended.
			using(var destinationFile = fileSystem.FileOpen(DestinationPath, FileMode.Create))
			{
				// Parts are appended in the order that PartLog.Keys enumerates them.
				foreach(var part in PartLog.Keys)
				{
					var path = GetPartPath(part);
					using(var sourceFile = fileSystem.FileOpen(path, FileMode.Open))
					{
						sourceFile.CopyTo(destinationFile);
						sourceFile.Close();
					}
				}
				destinationFile.Close();
			}
		}
		public void DeleteSelfAndParts(FileSystemBase fileSystem)
		{
			foreach(var part in PartLog.Keys)
			{
				var path = GetPartPath(part);
				// Missing files are skipped, so this can run again after a partial cleanup.
				if(fileSystem.FileExists(path)) fileSystem.FileDelete(path);
			}
			var selfPath = GetSelfPath();
			if(fileSystem.FileExists(selfPath)) fileSystem.FileDelete(selfPath);
		}
		public void WriteToDisk()
		{
			var statText = TypeSerializer.SerializeToString(this);
			AppConfig.FileSystem.FileWriteText(GetSelfPath(), statText, false);
		}
	}
}
