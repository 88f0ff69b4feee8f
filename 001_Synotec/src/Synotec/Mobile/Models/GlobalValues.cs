/*
 * Keeps string key/value pairs in a JSV file under the user root: Load merges the file's pairs
 * into this dictionary, and Save overwrites the file with the current contents.
 */
using ServiceStack.Text;

namespace Synotec.Mobile.Models;

public class GlobalValues : Dictionary<string, string>
{
    private readonly string JSVPath = Path.Combine(AppConfig.FileSystem.UserRoot, "globalvals.jsv");

    public void Load()
    {
        if (AppConfig.FileSystem.FileExists(JSVPath))
        {
            using var fileStream = AppConfig.FileSystem.FileOpen(JSVPath, FileMode.Open);
            using var reader = new StreamReader(fileStream);
            var tmp = TypeSerializer.DeserializeFromReader<GlobalValues>(reader);
            foreach (var kv in tmp)
            {
                // Add throws when a key is already present, so loading twice into the same
                // instance fails on repeated keys.
                this.Add(kv.Key, kv.Value);
            }

            reader.Close();
            fileStream.Close();
        }
    }

    public void Save()
    {
        using var fileStream = AppConfig.FileSystem.FileOpen(JSVPath, FileMode.Create);
        using var writer = new StreamWriter(fileStream);
        TypeSerializer.SerializeToWriter(this, writer);
            
        writer.Close();
        fileStream.Close();
    }
}
