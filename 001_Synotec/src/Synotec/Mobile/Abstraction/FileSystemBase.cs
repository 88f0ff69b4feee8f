/*
 * Wraps System.IO for the app's file storage under per-user folders, adding short retry loops and
 * optional encryption through AppConfig.Crypto. SetUserRoot picks the user folder and resets
 * database connections when that folder changes. The read and write helpers retry on IOException
 * with 100 ms pauses before rethrowing, and their encrypted paths go through the crypto service
 * instead of plain file calls. Every member is virtual, so a platform subclass can replace any of
 * them, and the root paths are set by such subclasses.
 */
using Android.Content;

namespace Synotec.Mobile.Abstraction;

public abstract class FileSystemBase
{
    public string AppRoot { get; protected set; }
    public string UserRoot { get; protected set; }
    public string TempFilesRoot { get; protected set; }
    public string AppRecordingRoot { get; protected set; }

    /// <summary>
    /// A userId of zero or less clears UserRoot and always resets database connections. Otherwise
    /// the root becomes AppRoot plus the id, so AppRoot "/data/app" and userId 42 give
    /// "/data/app/42". The folder is created, and connections are reset only if the path differs
    /// from the previous one, so setting the same user again keeps them open.
    /// </summary>
    public virtual void SetUserRoot(int userId)
    {
        if (userId <= 0)
        {
            UserRoot = null;
            Utils.DbHelper.ResetConnections();
            return;
        }

        var prev = UserRoot;
        UserRoot = Path.Combine(this.AppRoot, userId.ToString());

        this.DirectoryCreate(UserRoot);

        if(prev != UserRoot)
        {
            Utils.DbHelper.ResetConnections();
        }
    }

    public virtual void DirectoryCreate(string dirPath)
    {
        if(System.IO.Directory.Exists(dirPath) == false)
            System.IO.Directory.CreateDirectory(dirPath);
    }
    public virtual void DirectoryMove(string fromPath, string toPath)
    {
        if(System.IO.Directory.Exists(fromPath) == true)
            System.IO.Directory.Move(fromPath, toPath);
    }
    public virtual void DirectoryDelete(string dirPath)
    {
        if(System.IO.Directory.Exists(dirPath)==true)
            System.IO.Directory.Delete(dirPath, true);
    }
    public virtual string[] DirectoryList(string dirPath, bool recurse = false)
    {
        // Returns null, not an empty array, when the folder is missing, so callers must check
        // before iterating; the recursive form also lists files in every subfolder.
        if(System.IO.Directory.Exists(dirPath) == false) return null;

        if(recurse == true)
            return System.IO.Directory.GetFiles(dirPath, "*.*", System.IO.SearchOption.AllDirectories);
        else
            return System.IO.Directory.GetFiles(dirPath);
    }
    public virtual void DirectoryCreateArchive(string sourcePath, string targetPath)
    {
        // Uses the fastest compression, and false leaves out the source folder's own name so
        // archive entries start at its contents. The call throws if the target file already
        // exists.
        System.IO.Compression.ZipFile.CreateFromDirectory(
            sourcePath, 
            targetPath, 
            System.IO.Compression.CompressionLevel.Fastest, 
            false);
    }

    public virtual bool FileExists(string filePath)
    {
        return File.Exists(filePath);
    }
    public virtual void FileDelete(string filePath)
    {
        File.Delete(filePath);
    }
    /// <summary>
    /// Retries on IOException up to five more times with 100 ms pauses, six attempts and about half
    /// a second of waiting in all, then rethrows the last error.
    /// </summary>
    public virtual FileStream FileOpen(string filePath, FileMode mode)
    {
        var attempt = 0;
        while (true)
        {
            try
            {
                // Any mode other than Open gets write-only access while letting others read; Open
                // reads and lets others read too, so a file being uploaded can still be printed.
                return mode != System.IO.FileMode.Open
                    ? File.Open(filePath, mode, System.IO.FileAccess.Write, FileShare.Read)
                    : File.Open(filePath, mode, System.IO.FileAccess.Read, FileShare.Read);
            }
            catch (IOException)
            {
                if (attempt < 5)
                {
                    attempt++;
                    Thread.Sleep(100);
                    continue;
                }
                throw;
            }
        }
    }
    /// <summary>
    /// Server files are read with the configured server encoding and local ones as UTF-16, which
    /// matches what FileWriteText writes. The encoding is unused on the encrypted path, where the
    /// crypto service turns the stream into text. An IOException is retried three times after 100
    /// ms pauses, four attempts in all, before it is rethrown.
    /// </summary>
    public virtual string FileReadText(string filePath, bool IsEncrypted, bool isServerFile = false)
    {
        var encoding = isServerFile ? AppConfig.ServerTextFileEncoding : System.Text.Encoding.Unicode;

        short attempt = 0;
        while(true)
        {
            try
            {
                if(!IsEncrypted)
                {
                    return System.IO.File.ReadAllText(filePath, encoding);
                }
                else
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        return AppConfig.Crypto.DecryptTextFile(stream);
                    }
                }
            }
            catch (System.IO.IOException)
            {
                if(attempt < 3)
                {
                    attempt++;
                    Thread.Sleep(100);
                    continue;
                }
                throw;
            }
        }
    }
    /// <summary>
    /// Same retry rule as FileReadText: four attempts 100 ms apart, then the IOException
    /// propagates. Other exception types are not retried.
    /// </summary>
    public virtual byte[] FileReadBytes(string filePath, bool IsEncrypted = false)
    {
        short attempt = 0;
        while(true)
        {
            try
            {
                if(!IsEncrypted)
                {
                    return System.IO.File.ReadAllBytes(filePath);
                }
                else
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        return AppConfig.Crypto.DecryptBytesFile(stream);
                    }
                }
            }
            catch (System.IO.IOException)
            {
                if(attempt < 3)
                {
                    attempt++;
                    Thread.Sleep(100);
                    continue;
                }
                throw;
            }
        }
    }
    /// <summary>
    /// Plain text is always written as UTF-16. The encrypted path creates or truncates the file and
    /// lets the crypto service write into it. The break leaves the loop after a successful write,
    /// and an IOException is retried up to three times before it is rethrown.
    /// </summary>
    public virtual void FileWriteText(string filePath, string contents, bool IsEncrypted = false)
    {
        short attempt = 0;
        while(true)
        {
            try
            {
                if(!IsEncrypted)
                {
                    System.IO.File.WriteAllText(filePath, contents, System.Text.Encoding.Unicode);
                }
                else
                {
                    using (var stream = File.Create(filePath))
                    {
                        AppConfig.Crypto.EncryptTextFile(contents, stream);
                    }
                }
                break;
            }
            catch (System.IO.IOException)
            {
                if(attempt < 3)
                {
                    attempt++;
                    Thread.Sleep(100);
                    continue;
                }
                throw;
            }
            
        }
    }
    /// <summary>
    /// Mirrors FileWriteText for bytes, with the same four-attempt retry; File.Create truncates an
    /// existing file before the encrypted bytes are written.
    /// </summary>
    public virtual void FileWriteBytes(string filePath, byte[] contents, bool IsEncrypted = false)
    {
        short attempt = 0;
        while(true)
        {
            try
            {
                if(!IsEncrypted)
                {
                    System.IO.File.WriteAllBytes(filePath, contents);
                }
                else
                {
                    using (var stream = File.Create(filePath))
                    {
                        AppConfig.Crypto.EncryptBytesFile(contents, stream);
                    }
                }
                break;
            }
            catch (System.IO.IOException)
            {
                if(attempt < 3)
                {
                    attempt++;
                    Thread.Sleep(100);
                    continue;
                }
                throw;
            }
        }
    }
    public virtual void FileCopy(string fromFilePath, string toFilePath)
    {
        // The true flag overwrites an existing target instead of throwing.
        System.IO.File.Copy(fromFilePath, toFilePath, true);
    }
    public virtual void FileCopyAndEncrypt(string fromFilePath, string toFilePath)
    {
        // Reads the source as plain bytes and writes through FileWriteBytes, so the copy is
        // encrypted only when AppConfig.UseEncryption is on, and the write gets the retry loop.
        this.FileWriteBytes(toFilePath, File.ReadAllBytes(fromFilePath), AppConfig.UseEncryption);
    }
    public virtual void FileCopyAndDecrypt(string fromFilePath, string toFilePath)
    {
        // Treats the source as encrypted whenever AppConfig.UseEncryption is on; unlike the read
        // and write helpers, neither branch retries on IOException.
        if(AppConfig.UseEncryption)
        {
            File.WriteAllBytes(toFilePath, AppConfig.Crypto.DecryptBytesFile(File.OpenRead(fromFilePath)));
        }
        else
        {
            File.WriteAllBytes(toFilePath, File.ReadAllBytes(fromFilePath));
        }
        
    }
    public virtual long FileLength(string filePath)
    {
        // FileInfo.Length throws FileNotFoundException for a missing file rather than returning
        // zero.
        System.IO.FileInfo info = new System.IO.FileInfo(filePath);
        return info.Length;
    }
}
