// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using Android.Views;

namespace Android.Widget
{
    /// <summary>An adapter for a spinner (with drop-down views).</summary>
    public interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }
}
