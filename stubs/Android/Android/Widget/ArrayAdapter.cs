// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
    /// <summary>
    /// An adapter over a list of objects: each row is the item layout (inflated from its resource, or a plain TextView)
    /// whose text view (the given id, or the row itself) shows the item's ToString(). Changes notify the views.
    /// </summary>
    public class ArrayAdapter : BaseAdapter
    {
        readonly List<object> items = new List<object>();
        readonly int resource, textViewResourceId;
        int dropDownResource;

        public ArrayAdapter(Context context, int resource) : this(context, resource, 0)
        {
        }

        public ArrayAdapter(Context context, int resource, int textViewResourceId)
        {
            Context = context;
            this.resource = resource;
            this.textViewResourceId = textViewResourceId;
            dropDownResource = resource;
        }

        public ArrayAdapter(Context context, int resource, IList objects) : this(context, resource, 0, objects)
        {
        }

        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList objects) : this(context, resource, textViewResourceId)
        {
            if (objects != null)
                foreach (var o in objects)
                    items.Add(o);
        }

        public Context Context { get; }

        /// <summary>
        /// Calling NotifyDataSetChanged directly leaves this flag as it was here. Android's
        /// ArrayAdapter sets it back to true after each notify.
        /// </summary>
        public bool NotifyOnChange { get; set; } = true;

        void Changed()
        {
            if (NotifyOnChange)
                NotifyDataSetChanged();
        }

        public override int Count => items.Count;

        public override Java.Lang.Object GetItem(int position)
        {
            var item = items[position];
            return item as Java.Lang.Object ?? (item == null ? null : new Java.Lang.String(item.ToString()));
        }

        internal object RawItem(int position) => items[position];

        public override long GetItemId(int position) => position;

        /// <summary>
        /// Besides Equals, this stub also counts an item whose ToString() text matches as found.
        /// Android's ArrayAdapter uses only the list's equality lookup.
        /// </summary>
        public int GetPosition(Java.Lang.Object item) => items.FindIndex(i => Equals(i, item) || (item != null && Equals(item.ToString(), i?.ToString())));

        public void Add(Java.Lang.Object item)
        {
            items.Add(item);
            Changed();
        }

        public void Add(object item)
        {
            items.Add(item);
            Changed();
        }

        public void AddAll(ICollection collection)
        {
            foreach (var o in collection)
                items.Add(o);
            Changed();
        }

        public void Insert(Java.Lang.Object item, int index)
        {
            items.Insert(index, item);
            Changed();
        }

        public void Remove(Java.Lang.Object item)
        {
            var i = GetPosition(item);
            if (i >= 0)
                items.RemoveAt(i);
            Changed();
        }

        public void Clear()
        {
            items.Clear();
            Changed();
        }

        public void SetDropDownViewResource(int resource) => dropDownResource = resource;

        public override View GetView(int position, View convertView, ViewGroup parent) => MakeRow(position, convertView, parent, resource);

        public override View GetDropDownView(int position, View convertView, ViewGroup parent) => MakeRow(position, convertView, parent, dropDownResource);

        View MakeRow(int position, View convertView, ViewGroup parent, int layout)
        {
            var row = convertView;
            if (row == null)
                row = layout != 0 && Android.StandIn.AppResources.FindLayoutFile(layout) != null
                    ? LayoutInflater.From(Context).Inflate(layout, parent, false)
                    : new TextView(Context);
            var text = textViewResourceId != 0 ? row.FindViewById<TextView>(textViewResourceId) : row as TextView;
            if (text == null)
                throw new Java.Lang.IllegalStateException("ArrayAdapter requires the resource ID to be a TextView");
            text.Text = items[position]?.ToString() ?? "";
            return row;
        }
    }
}
