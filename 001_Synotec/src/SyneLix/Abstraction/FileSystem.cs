/*
 * Gives an Android app a place to publish files outside its private storage, either as plain
 * copies in a public folder or as entries in the MediaStore Downloads collection. The constructor
 * picks the public folder once, and the path, world-readable and private helpers all resolve
 * copies inside it by file name alone. The MediaStore helpers insert, overwrite and remove entries
 * by matching their title. File copies go through the FileCopy override, which falls back to
 * reading and writing the whole file when a direct copy fails.
 */
using System;
using System.IO;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Provider;
using Java.Nio;

using Synotec.Common.Utils;

using Environment = System.Environment;
using Stream = System.IO.Stream;
using static Android.Provider.MediaStore;

namespace SyneLix.Abstraction;

public class FileSystem : Synotec.Mobile.Abstraction.FileSystemBase
{
	/// <summary>
	/// Public Downloads directory, or a "public" folder under the app's files directory when
	/// Downloads does not exist; fixed after construction.
	/// </summary>
	readonly string _pubDir;
	public FileSystem(Context context)
	{
		AppRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		TempFilesRoot = Path.Combine(AppRoot, ".cache");
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'Environment.GetExternalStoragePublicDirectory(string?)' is unsupported on: 'android' 29.0 and later
		_pubDir = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).Path;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'Environment.GetExternalStoragePublicDirectory(string?)' is unsupported on: 'android' 29.0 and later
		if (!Directory.Exists(_pubDir))
		{
			_pubDir = Path.Combine(context.FilesDir.Path, "public");
			DirectoryCreate(_pubDir);
		}
	}

	public string GetPublicPath(string filePath)
	{
		// Only the file name is kept, so "a/report.pdf" and "b/report.pdf" both map to the same
		// public path.
		return Path.Combine(_pubDir, Path.GetFileName(filePath));
	}

	public void FileSetWorldReadable(string filePath, string friendlyFileName)
	{
		// The stale public copy is removed before the source is checked, so a missing source still
		// clears an old copy.
		var pubPath = GetPublicPath(SharedUtils.HasValue(friendlyFileName) ? friendlyFileName : filePath);
		if (FileExists(pubPath))
		{
			File.Delete(pubPath);
		}
		if (!FileExists(filePath))
		{
			return;
		}
#pragma warning disable CA1416 // Validate platform compatibility
		// The second argument false grants read access to every user, not only the owner.
		new Java.IO.File(filePath).SetReadable(true, false);
#pragma warning restore CA1416 // Validate platform compatibility
		FileCopy(filePath, pubPath);
#pragma warning disable CA1416 // Validate platform compatibility
		new Java.IO.File(pubPath).SetReadable(true, false);
#pragma warning restore CA1416 // Validate platform compatibility
	}

	public Android.Net.Uri CopyFileToMediaStore(string filePath, string mimeType, string friendlyFileName, bool overwrite = true)
	{
		if (!SharedUtils.HasValue(filePath) || !FileExists(filePath))
		{
			return null;
		}
		var contentValues = new ContentValues();
		var resolver = Android.App.Application.Context.ContentResolver;
		// The extension is dropped, so "Invoice.pdf" gives the title "Invoice".
		var displayName = Path.GetFileNameWithoutExtension(SharedUtils.HasValue(friendlyFileName) ? friendlyFileName : filePath);
		int size = File.ReadAllBytes(filePath).Length;
		contentValues.Put("title", displayName);
		contentValues.Put("mime_type", mimeType);
		contentValues.Put("_size", size);
		contentValues.Put("_display_name", displayName);
		if (overwrite)
		{
			// Matches on title only, so an entry for "Invoice.txt" would also be deleted when
			// inserting "Invoice.pdf".
			resolver.Delete(Downloads.ExternalContentUri, "title = ?", new[] { displayName });
		}
		Android.Net.Uri id_uri = resolver.Insert(Downloads.ExternalContentUri, contentValues);
		Stream os = resolver.OpenOutputStream(id_uri);
		MemoryStream ms = new MemoryStream(File.ReadAllBytes(filePath));
		int bytesRead;
		byte[] buffer = new byte[4096];
		// Streams the in-memory copy to the MediaStore entry in 4096-byte chunks.
		while ((bytesRead = ms.Read(buffer)) > 0)
		{
			os.Write(buffer, 0, bytesRead);
		}
		os.Flush();
		os.Close();
		return id_uri;
	}

	public bool RemoveMediaStoreFile(string filePath)
	{
		// Returns false when the local file is missing, without querying the MediaStore.
		if (!SharedUtils.HasValue(filePath) || !FileExists(filePath))
		{
			return false;
		}
		var resolver = Android.App.Application.Context.ContentResolver;
		// The title comes from filePath, so an entry inserted under a different friendly name does
		// not match.
		var displayName = Path.GetFileNameWithoutExtension(filePath);
		var deletedRows = resolver.Delete(Downloads.ExternalContentUri, "title = ?", new[] { displayName });
		return deletedRows > 0;
	}

	public void FileSetPrivate(string filePath)
	{
		// Only the copy named after filePath is removed; a copy published under a friendly name
		// stays.
		var pubPath = GetPublicPath(filePath);
		if (FileExists(pubPath))
		{
			FileDelete(pubPath);
		}
	}

	public Java.IO.File CopyToPublicDir(string filePath, string publicDirPath)
	{
		// Same flow as FileSetWorldReadable, but into a caller-given directory; returns null when
		// the source is missing.
		var pubPath = Path.Combine(publicDirPath, Path.GetFileName(filePath));
		if (FileExists(pubPath))
		{
			File.Delete(pubPath);
		}
		if (!FileExists(filePath))
		{
			return null;
		}
#pragma warning disable CA1416 // Validate platform compatibility
		new Java.IO.File(filePath).SetReadable(true, false);
#pragma warning restore CA1416 // Validate platform compatibility
		FileCopy(filePath, pubPath);
#pragma warning disable CA1416 // Validate platform compatibility
		var jfpub = new Java.IO.File(pubPath);
		jfpub.SetReadable(true, false);
#pragma warning restore CA1416 // Validate platform compatibility
		return jfpub;
	}

	public override void FileCopy(string fromFilePath, string toFilePath)
	{
		try
		{
			File.Copy(fromFilePath, toFilePath, true);
		}
		catch (Exception)
		{
			var bytes = File.ReadAllBytes(fromFilePath);
			File.WriteAllBytes(toFilePath, bytes);
		}
	}
}
