// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.OS
{
    /// <summary>A string-keyed map of values (activity extras and saved state).</summary>
    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public Bundle(Bundle other)
        {
            if (other != null)
                PutAll(other);
        }

        public bool IsEmpty => values.Count == 0;

        public int Size() => values.Count;

        public ICollection<string> KeySet() => new List<string>(values.Keys);

        public bool ContainsKey(string key) => key != null && values.ContainsKey(key);

        public void Remove(string key) => values.Remove(key);

        public void Clear() => values.Clear();

        public void PutAll(Bundle other)
        {
            foreach (var kv in other.values)
                values[kv.Key] = kv.Value;
        }

        /// <summary>The value as a Java object (strings and numbers boxed as their Java peers), or null.</summary>
        public Java.Lang.Object Get(string key)
        {
            if (key == null || !values.TryGetValue(key, out var v) || v == null)
                return null;
            switch (v)
            {
                case Java.Lang.Object o: return o;
                case string s: return new Java.Lang.String(s);
                case int i: return new Java.Lang.Integer(i);
                case long l: return new Java.Lang.Long(l);
                case double d: return new Java.Lang.Double(d);
                // A float comes back boxed as a Java Double here, where Android's Bundle returns a
                // Float.
                case float f: return new Java.Lang.Double(f);
                case bool b: return new Java.Lang.Boolean(b);
                default: return new Java.Lang.String(v.ToString());
            }
        }

        internal object GetRaw(string key) => key != null && values.TryGetValue(key, out var v) ? v : null;

        internal void PutRaw(string key, object value) => values[key] = value;

        T Get<T>(string key, T defaultValue) => key != null && values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public void PutString(string key, string value) => values[key] = value;

        public string GetString(string key) => Get<string>(key, null);

        public string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public void PutInt(string key, int value) => values[key] = value;

        public int GetInt(string key) => Get(key, 0);

        public int GetInt(string key, int defaultValue) => Get(key, defaultValue);

        public void PutLong(string key, long value) => values[key] = value;

        public long GetLong(string key) => Get(key, 0L);

        public long GetLong(string key, long defaultValue) => Get(key, defaultValue);

        public void PutDouble(string key, double value) => values[key] = value;

        public double GetDouble(string key) => Get(key, 0d);

        public void PutFloat(string key, float value) => values[key] = value;

        public float GetFloat(string key) => Get(key, 0f);

        public void PutBoolean(string key, bool value) => values[key] = value;

        public bool GetBoolean(string key) => Get(key, false);

        public bool GetBoolean(string key, bool defaultValue) => Get(key, defaultValue);

        public void PutStringArray(string key, string[] value) => values[key] = value;

        public string[] GetStringArray(string key) => Get<string[]>(key, null);

        public void PutBundle(string key, Bundle value) => values[key] = value;

        public Bundle GetBundle(string key) => Get<Bundle>(key, null);

        /// <summary>
        /// Only the keys are listed here. Android's text also shows each value once the bundle has
        /// been unparcelled.
        /// </summary>
        public override string ToString() => "Bundle[" + string.Join(", ", values.Keys) + "]";
    }
}
