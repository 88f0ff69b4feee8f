using Android.Content;
using Android.Widget;
using SyneLix.Utils;
using Synotec.Mobile;

namespace SyneLix.UI;

/// <summary>
/// The app's text view: starts in the app's dark text colour.
/// </summary>
public class FendavexTextView : TextView
{
    public FendavexTextView(Context context) : base(context)
    {
        var color = AppConfig.Styles?.Color_TextDark;
        if (!string.IsNullOrEmpty(color))
            SetTextColor(color.ToColor());
    }
}
