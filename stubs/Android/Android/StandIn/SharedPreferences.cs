// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.Content;

namespace Android.StandIn
{
    /// <summary>
    /// SharedPreferences kept as JSON in DATA/shared_prefs/NAME.json (each value with its type), one instance per name.
    /// </summary>
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();

        readonly string file;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        SharedPreferences(string file)
        {
            this.file = file;
            Load();
        }

        public static ISharedPreferences Open(string name)
        {
            var file = Path.Combine(Host.DataDirectory, "shared_prefs", (name ?? "default") + ".json");
            lock (open)
            {
                if (!open.TryGetValue(file, out var prefs))
                    open[file] = prefs = new SharedPreferences(file);
                return prefs;
            }
        }

        void Load()
        {
            if (!System.IO.File.Exists(file))
                return;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file));
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var type = p.Value.GetProperty("type").GetString();
                var v = p.Value.GetProperty("value");
                values[p.Name] = type switch
                {
                    "boolean" => v.GetBoolean(),
                    "int" => v.GetInt32(),
                    "long" => v.GetInt64(),
                    "float" => v.GetSingle(),
                    "set" => new HashSet<string>(v.EnumerateArray().Select(e => e.GetString())),
                    _ => (object)v.GetString(),
                };
            }
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var tmp = file + ".tmp";
            using (var stream = System.IO.File.Create(tmp))
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (var kv in values)
                {
                    w.WriteStartObject(kv.Key);
                    switch (kv.Value)
                    {
                        case bool b: w.WriteString("type", "boolean"); w.WriteBoolean("value", b); break;
                        case int i: w.WriteString("type", "int"); w.WriteNumber("value", i); break;
                        case long l: w.WriteString("type", "long"); w.WriteNumber("value", l); break;
                        case float f: w.WriteString("type", "float"); w.WriteNumber("value", f); break;
                        case ICollection<string> set:
                            w.WriteString("type", "set");
                            w.WriteStartArray("value");
                            foreach (var s in set)
                                w.WriteStringValue(s);
                            w.WriteEndArray();
                            break;
                        default: w.WriteString("type", "string"); w.WriteString("value", (string)kv.Value); break;
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            System.IO.File.Move(tmp, file, true);
        }

        T Get<T>(string key, T defValue)
        {
            lock (values)
                return values.TryGetValue(key, out var v) && v is T t ? t : defValue;
        }

        public IDictionary<string, object> All
        {
            get
            {
                lock (values)
                    return new Dictionary<string, object>(values);
            }
        }

        public bool Contains(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);

        public float GetFloat(string key, float defValue) => Get(key, defValue);

        public int GetInt(string key, int defValue) => Get(key, defValue);

        public long GetLong(string key, long defValue) => Get(key, defValue);

        public string GetString(string key, string defValue) => Get(key, defValue);

        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get(key, defValues);

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            readonly HashSet<string> removed = new HashSet<string>();
            bool clear;

            public Editor(SharedPreferences prefs)
            {
                this.prefs = prefs;
            }

            ISharedPreferencesEditor Put(string key, object value)
            {
                if (value == null)
                    return Remove(key);
                changes[key] = value;
                return this;
            }

            /// <summary>
            /// In this stub, Apply writes the file synchronously before returning, just as Commit
            /// does; Android's apply() updates memory at once but writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();

            public ISharedPreferencesEditor Clear()
            {
                clear = true;
                return this;
            }

            public bool Commit()
            {
                lock (prefs.values)
                {
                    if (clear)
                        prefs.values.Clear();
                    foreach (var key in removed)
                        prefs.values.Remove(key);
                    foreach (var kv in changes)
                        prefs.values[kv.Key] = kv.Value;
                    prefs.Save();
                }
                // This stub always returns true, and a failed write throws out of Commit;
                // Android's commit() returns false when the values could not be written to
                // storage.
                return true;
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);

            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);

            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);

            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

            public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values == null ? null : new HashSet<string>(values));

            public ISharedPreferencesEditor Remove(string key)
            {
                changes.Remove(key);
                removed.Add(key);
                return this;
            }
        }
    }
}
