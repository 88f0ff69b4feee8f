// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).

namespace Android.Widget
{
    /// <summary>An adapter for a list.</summary>
    public interface IListAdapter : IAdapter
    {
        bool AreAllItemsEnabled();

        bool IsEnabled(int position);
    }
}
