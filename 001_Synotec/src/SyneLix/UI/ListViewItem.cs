using Android.Content;
using Android.Widget;

namespace SyneLix.UI;

/// <summary>
/// The native row of a list: a frame its element lays out, clipped to its rounded background.
/// </summary>
public class ListViewItem : FrameLayout
{
    public ListViewItem(Context context) : base(context)
    {
        ClipToOutline = true;
    }
}
