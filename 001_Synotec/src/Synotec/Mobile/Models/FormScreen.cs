/*
 * Screen model for forms whose configuration and element list are read lazily from JSV files with
 * ServiceStack's TypeSerializer and cached on the instance, plus a running counter per screen.
 * Config and Elements each return null while their file is absent, and since nothing is cached in
 * that case the next access checks the disk again. GetNextCounter keeps one static dictionary
 * shared by all form screens, loads it from counters.jsv on first use, and rewrites the whole file
 * after every increment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LiteDB;
using Synotec.Common;
using Synotec.Common.ServiceModel.Mobile;
using Synotec.Mobile.Utils;
using ServiceStack.Text;

namespace Synotec.Mobile.Models;

/// <summary>
/// Stored in the same LiteDB "Screen" collection as the other screen types; the members marked
/// BsonIgnore are derived from files and are not kept in the document.
/// </summary>
[Collection("Screen")]
public class FormScreen : Screen
{
    [BsonIgnore]
    public string RememberedInstanceXmlPath => Path.Combine(DataDirectory, "lastentry.xml");
    [BsonIgnore]
    public string RememberedFilesDirectoryPath => Path.Combine(DataDirectory, "lastimages");
    [BsonIgnore]
    public string AppTemplatePath => Path.Combine(DataDirectory, AppTemplateName);

    private FormConfig _config;
    [BsonIgnore]
    public FormConfig Config
    {
        get
        {
            // Once loaded, the deserialized config is reused, so later edits to the file are not
            // seen by this instance.
            if(_config != null) return _config;
            if (!AppConfig.FileSystem.FileExists(ConfigJsvPath)) return null;
            using (FileStream fs = AppConfig.FileSystem.FileOpen(ConfigJsvPath, FileMode.Open))
            using (StreamReader sr = new StreamReader(fs))
            {
                _config = TypeSerializer.DeserializeFromReader<FormConfig>(sr);
                sr.Close();
                fs.Close();
            }
            return _config;
        }
    }
    
    private List<FormElement> _elements;
    [BsonIgnore]
    public List<FormElement> Elements
    {
        get
        {
            if(_elements != null) return _elements;
            if (!AppConfig.FileSystem.FileExists(ElementsJsvPath)) return null;
            using (FileStream fs = AppConfig.FileSystem.FileOpen(ElementsJsvPath, FileMode.Open))
            using (StreamReader sr = new StreamReader(fs))
            {
                _elements = TypeSerializer.DeserializeFromReader<List<FormElement>>(sr);
                sr.Close();
                fs.Close();
            }
            return _elements;
        }
    }
    
    private static Dictionary<Guid, int> _formCounters;
    public static int GetNextCounter(Guid screenKey)
    {
        string lastCounterFilePath = Path.Combine(AppConfig.ScreensPath, "counters.jsv");
        // On the first call in the process the file is seeded with an empty dictionary if it is
        // missing, so the read below finds a file.
        if (_formCounters == null)
        {
            if (!AppConfig.FileSystem.FileExists(lastCounterFilePath))
            {
                string serText = TypeSerializer.SerializeToString(new Dictionary<Guid, int>());
                AppConfig.FileSystem.FileWriteText(lastCounterFilePath, serText, AppConfig.UseEncryption);
            }
            using (FileStream fs = AppConfig.FileSystem.FileOpen(lastCounterFilePath, FileMode.Open))
            using (StreamReader sr = new StreamReader(fs))
            {
                _formCounters = TypeSerializer.DeserializeFromReader<Dictionary<Guid, int>>(sr);
                sr.Close();
                fs.Close();
            }
        }
        // A key seen for the first time starts at 1 and otherwise goes up by one, so repeated
        // calls for one key return 1, 2, 3; the file is rewritten each time so the count survives
        // restarts.
        if (!_formCounters.ContainsKey(screenKey)) _formCounters.Add(screenKey, 1);
        else _formCounters[screenKey]++;
        string newText = TypeSerializer.SerializeToString(_formCounters);
        AppConfig.FileSystem.FileWriteText(lastCounterFilePath, newText, AppConfig.UseEncryption);
        return _formCounters[screenKey];
    }
}
