using Android.Content;
using Android.Content.Res;
using Android.Widget;
using SyneLix.Utils;
using Synotec.Mobile;

namespace SyneLix.UI;

/// <summary>
/// The app's check box: the box takes the app's primary button colour.
/// </summary>
public class FendavexCheckBox : CheckBox
{
    public FendavexCheckBox(Context context) : base(context)
    {
        var color = AppConfig.Styles?.Color_PrimaryBtnBg;
        if (!string.IsNullOrEmpty(color))
            ButtonTintList = ColorStateList.ValueOf(color.ToColor());
    }
}
