using Android.Content;
using Android.Views;
using Android.Widget;

namespace SyneLix.UI;

/// <summary>
/// Holds the picker's spinner, filling the frame its element gets.
/// </summary>
public class SpinnerView : FrameLayout
{
    public MultiSelectSpinner Spinner { get; }

    public SpinnerView(Context context, bool isMultiSelect = false) : base(context)
    {
        Spinner = new MultiSelectSpinner(context, isMultiSelect);
        AddView(Spinner, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
    }
}
