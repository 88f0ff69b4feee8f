// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Views;

namespace Android.Widget
{
    /// <summary>Supplies an adapter view's items and their views.</summary>
    public interface IAdapter : Android.Runtime.IJavaObject
    {
        int Count { get; }

        bool HasStableIds { get; }

        bool IsEmpty { get; }

        int ViewTypeCount { get; }

        Java.Lang.Object GetItem(int position);

        long GetItemId(int position);

        int GetItemViewType(int position);

        View GetView(int position, View convertView, ViewGroup parent);
    }
}
