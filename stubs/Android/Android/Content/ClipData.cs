// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;

namespace Android.Content
{
    /// <summary>A clip: the items (Uris or text) an intent hands back, e.g. several picked files.</summary>
    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> items = new List<Item>();

        public ClipData(string label, string[] mimeTypes, Item item)
        {
            Label = label;
            if (item != null)
                items.Add(item);
        }

        public string Label { get; }

        public int ItemCount => items.Count;

        public Item GetItemAt(int index) => items[index];

        public void AddItem(Item item) => items.Add(item);

        public static ClipData NewPlainText(string label, string text) => new ClipData(label, new[] { "text/plain" }, new Item(text));

        public static ClipData NewRawUri(string label, Android.Net.Uri uri) => new ClipData(label, new[] { "text/uri-list" }, new Item(uri));

        /// <summary>One item of a clip.</summary>
        public class Item : Java.Lang.Object
        {
            public Item(string text)
            {
                Text = text;
            }

            public Item(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            public string Text { get; }

            public Android.Net.Uri Uri { get; }
        }
    }
}
