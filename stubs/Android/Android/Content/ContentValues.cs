// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Content
{
    /// <summary>Column values for a content provider row.</summary>
    public sealed class ContentValues : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Put(string key, string value) => values[key] = value;

        public void Put(string key, int value) => values[key] = value;

        public void Put(string key, long value) => values[key] = value;

        public void Put(string key, bool value) => values[key] = value;

        public bool ContainsKey(string key) => values.ContainsKey(key);

        public string GetAsString(string key) => values.TryGetValue(key, out var v) ? v?.ToString() : null;

        public int Size() => values.Count;
    }
}
