// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Android.StandIn
{
    /// <summary>
    /// The app's resources: the int constants of its Xamarin-style <c>Resource</c> class (nested Id, Layout,
    /// Drawable...) found by reflection, and the resource files shipped in a folder (layouts as
    /// <c>layout/NAME.xml</c>, drawables as <c>drawable/NAME.png</c>...).
    /// </summary>
    public static class AppResources
    {
        static readonly object gate = new object();
        static Type resourceType;
        static Dictionary<string, Dictionary<string, int>> byName;
        static Dictionary<string, Dictionary<int, string>> byId;
        static int nextGeneratedId = 0x7f0f0000;

        /// <summary>The folder holding layout/, drawable/... Default: Resources under AppContext.BaseDirectory.</summary>
        public static string Directory { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// The app's generated Resource class. Default: a public class named Resource with a nested Layout or Id class,
        /// from the entry assembly or else any loaded assembly other than this one.
        /// </summary>
        public static Type ResourceType
        {
            get
            {
                lock (gate)
                    return resourceType ??= FindResourceType();
            }
            set
            {
                lock (gate)
                {
                    resourceType = value;
                    byName = null;
                    byId = null;
                }
            }
        }

        static Type FindResourceType()
        {
            bool IsResource(Type t) => t.Name == "Resource" && t.IsClass
                && t.GetNestedTypes().Any(n => n.Name == "Layout" || n.Name == "Id");
            var candidates = new List<Assembly>();
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
                candidates.Add(entry);
            candidates.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a != entry && a != typeof(AppResources).Assembly && !a.IsDynamic)
                .OrderBy(a => a.GetName().Name == "Synotec" ? 0 : 1));
            foreach (var a in candidates)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                var found = types.FirstOrDefault(t => IsResource(t) && t.Namespace == null)
                    ?? types.FirstOrDefault(IsResource);
                if (found != null)
                    return found;
            }
            return null;
        }

        static void Load()
        {
            if (byName != null)
                return;
            byName = new Dictionary<string, Dictionary<string, int>>();
            byId = new Dictionary<string, Dictionary<int, string>>();
            var type = ResourceType;
            if (type == null)
                return;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var nested in t.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!byName.TryGetValue(nested.Name, out var names))
                    {
                        byName[nested.Name] = names = new Dictionary<string, int>();
                        byId[nested.Name] = new Dictionary<int, string>();
                    }
                    foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                        if (f.FieldType == typeof(int) && !names.ContainsKey(f.Name))
                        {
                            var v = (int)f.GetValue(null);
                            names[f.Name] = v;
                            byId[nested.Name].TryAdd(v, f.Name);
                        }
                }
        }

        /// <summary>The id of a named resource of a kind ("Id", "Layout", "Drawable"...), or 0.</summary>
        public static int GetId(string kind, string name)
        {
            lock (gate)
            {
                Load();
                return byName.TryGetValue(kind, out var names) && names.TryGetValue(name, out var id) ? id : 0;
            }
        }

        /// <summary>The name of a resource id of a kind, or null.</summary>
        public static string GetName(string kind, int id)
        {
            lock (gate)
            {
                Load();
                return byId.TryGetValue(kind, out var ids) && ids.TryGetValue(id, out var name) ? name : null;
            }
        }

        /// <summary>The id for an android:id name: the app's Resource.Id constant, or a new id kept for that name (as aapt would generate).</summary>
        public static int GetOrCreateViewId(string name)
        {
            lock (gate)
            {
                Load();
                if (!byName.TryGetValue("Id", out var names))
                {
                    byName["Id"] = names = new Dictionary<string, int>();
                    byId["Id"] = new Dictionary<int, string>();
                }
                if (names.TryGetValue(name, out var id))
                    return id;
                do
                    id = ++nextGeneratedId;
                while (byId["Id"].ContainsKey(id));
                names[name] = id;
                byId["Id"][id] = name;
                return id;
            }
        }

        /// <summary>The layout file for a Resource.Layout id, or null.</summary>
        public static string FindLayoutFile(int layoutId)
        {
            var name = GetName("Layout", layoutId);
            return name == null ? null : FindFile("layout", name, ".xml");
        }

        /// <summary>The image file for a Resource.Drawable (or Mipmap) id, or null.</summary>
        public static string FindDrawableFile(int drawableId)
        {
            var name = GetName("Drawable", drawableId);
            string kind = "drawable";
            if (name == null)
            {
                name = GetName("Mipmap", drawableId);
                kind = "mipmap";
            }
            if (name == null)
                return null;
            foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".webp" })
            {
                var file = FindFile(kind, name, ext);
                if (file != null)
                    return file;
            }
            return null;
        }

        /// <summary>Resources/KIND*/NAME.EXT (the plain folder first, then qualified ones such as drawable-hdpi), matching the name case-insensitively.</summary>
        public static string FindFile(string kind, string name, string extension)
        {
            if (!System.IO.Directory.Exists(Directory))
                return null;
            var dirs = System.IO.Directory.GetDirectories(Directory)
                .Where(d => { var n = Path.GetFileName(d); return n.Equals(kind, StringComparison.OrdinalIgnoreCase) || n.StartsWith(kind + "-", StringComparison.OrdinalIgnoreCase); })
                .OrderBy(d => Path.GetFileName(d).Length);
            foreach (var dir in dirs)
            {
                var exact = Path.Combine(dir, name + extension);
                if (System.IO.File.Exists(exact))
                    return exact;
                var match = System.IO.Directory.GetFiles(dir, "*" + extension)
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
            return null;
        }
    }
}
