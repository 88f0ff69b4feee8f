// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System.Collections.Generic;
using Android.Content;

namespace Android.Widget
{
    /// <summary>An array adapter over items of type T.</summary>
    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int resource) : base(context, resource)
        {
        }

        public ArrayAdapter(Context context, int resource, int textViewResourceId) : base(context, resource, textViewResourceId)
        {
        }

        /// <summary>
        /// Copies the list; Android keeps the caller's list, so later edits there show.
        /// </summary>
        public ArrayAdapter(Context context, int resource, IList<T> objects) : base(context, resource, 0, (System.Collections.IList)new List<T>(objects ?? new T[0]))
        {
        }

        public ArrayAdapter(Context context, int resource, T[] objects) : base(context, resource, 0, (System.Collections.IList)(objects ?? new T[0]))
        {
        }

        public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId, (System.Collections.IList)new List<T>(objects ?? new T[0]))
        {
        }

        public ArrayAdapter(Context context, int resource, int textViewResourceId, T[] objects) : base(context, resource, textViewResourceId, (System.Collections.IList)(objects ?? new T[0]))
        {
        }

        public new T GetItem(int position) => (T)RawItem(position);
    }
}
