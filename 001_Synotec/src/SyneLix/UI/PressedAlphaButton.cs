using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using SyneLix.Utils;
using Synotec.Common.Utils;
using Synotec.Mobile.UI;

namespace SyneLix.UI;

/// <summary>
/// The app's button: it turns half transparent while pressed, and can carry a count badge.
/// </summary>
public class PressedAlphaButton : Button
{
    private const float PressedAlpha = 0.5f;
    private float _releasedAlpha = 1f;
    private bool _isPressed;

    public PressedAlphaButton(Context context) : base(context)
    {
    }

    public override bool OnTouchEvent(MotionEvent e)
    {
        switch (e.Action)
        {
            case MotionEventActions.Down:
                if (Enabled && !_isPressed)
                {
                    _isPressed = true;
                    _releasedAlpha = Alpha;
                    Alpha = _releasedAlpha * PressedAlpha;
                }
                break;
            case MotionEventActions.Up:
            case MotionEventActions.Cancel:
                if (_isPressed)
                {
                    _isPressed = false;
                    Alpha = _releasedAlpha;
                }
                break;
        }
        return base.OnTouchEvent(e);
    }

    /// <summary>
    /// Shows the button's badge text in a badge over its corner, made the first time; a button
    /// not yet in a layout gets it once it is added.
    /// </summary>
    public void SetBadge(VBadgeButton button)
    {
        var badge = FindBadge();
        if (badge == null)
        {
            if (!(Parent is ViewGroup))
            {
                Post(() =>
                {
                    if (Parent is ViewGroup)
                        SetBadge(button);
                });
                return;
            }
            badge = new FendavexBadgeView(Context);
            badge.ApplyToTarget(Context, this);
        }
        badge.Text = button.BadgeText;
        if (button.BadgeBgColor.HasValue())
            badge.BackgroundColor = button.BadgeBgColor.ToColor();
        if (button.BadgeFontColor.HasValue())
            badge.SetTextColor(button.BadgeFontColor.ToColor());
        badge.ApplyFontStyle(button.BadgeFontStyle);
        badge.Visibility = button.BadgeText.HasValue() ? ViewStates.Visible : ViewStates.Gone;
    }

    private FendavexBadgeView FindBadge()
    {
        if (!(Parent is FrameLayout frame) || frame.Id != FendavexBadgeView.CONTAINERID)
            return null;
        return Enumerable.Range(0, frame.ChildCount).Select(frame.GetChildAt).OfType<FendavexBadgeView>().FirstOrDefault();
    }
}
