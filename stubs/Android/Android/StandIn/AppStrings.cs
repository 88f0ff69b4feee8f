// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Android.StandIn
{
    /// <summary>The app's string resources (Resources/values*/strings.xml), for @string/NAME in layouts.</summary>
    static class AppStrings
    {
        static Dictionary<string, string> strings;

        public static string Get(string name)
        {
            lock (typeof(AppStrings))
            {
                if (strings == null)
                {
                    strings = new Dictionary<string, string>();
                    var file = AppResources.FindFile("values", "strings", ".xml");
                    if (file != null)
                        foreach (var s in XDocument.Load(file).Root.Elements("string"))
                            strings[(string)s.Attribute("name")] = s.Value;
                }
                return strings.TryGetValue(name, out var v) ? v : null;
            }
        }
    }
}
