/*
 * Android half of VTextControl: maps text properties onto the native TextView and measures text
 * for layout. SetNativeProperty applies one property per call after the base has had its chance.
 * GetTextWidthNative and GetTextHeightNative both build an Android text Layout through
 * GetTextLayout. That method picks a BoringLayout for simple single-line text that fits and a
 * StaticLayout otherwise, wrapping at the given width when the text is too wide. All measuring
 * shares one static TextPaint.
 */
using System;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Views;
using Android.Widget;
using System.Drawing;
using Synotec.Common.Utils;
using Java.Lang;
using SyneLix.Utils;
using Math = System.Math;
using static Android.Views.View;

namespace Synotec.Mobile.UI;

public partial class VTextControl
{
    /// <summary>
    /// Shared by every instance and reset at the start of each GetTextLayout call, so its size and
    /// typeface hold only what the latest call set.
    /// </summary>
    private static readonly TextPaint TextPaintInstance = new(PaintFlags.AntiAlias);
    protected SyneLix.UI.FendavexTextView? _textView;

    public override bool SetNativeProperty([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (base.SetNativeProperty(propertyName))
            return true;

        if (NativeView is not TextView tv)
            return false;

        switch (propertyName)
        {
            case nameof(Text):
                // The text is compared first so unchanged text is not written again; a null Text
                // is shown as empty.
                if (tv.Text != (Text ?? string.Empty))
                    tv.Text = Text ?? string.Empty;
                return true;

            case nameof(TextAlign):
                tv.TextAlignment = TextAlign.ToAlignment();
                tv.Gravity = TextAlign.ToGravityAlign();
                return true;

            case nameof(FontColor):
                tv.SetTextColor(FontColor.ToColor());
                return true;

            case nameof(FontSize):
                // A FontSize of 0 falls back to 14 sp.
                tv.SetTextSize(Android.Util.ComplexUnitType.Sp, (FontSize == default) ? 14 : FontSize);
                return true;

            case nameof(FontStyle):
                VUtils.ApplyFontStyle(tv, FontStyle);
                return true;

            case nameof(MaxLines):
            case nameof(MinLines):
                // Examples: MinLines 0 with MaxLines 3 gives multi-line text capped at 3 lines.
                // MinLines 2 with MaxLines 1 gives multi-line text with no cap, since MaxLines
                // must exceed both MinLines and 0 to be used. MaxLines 0 with MinLines 1 gives a
                // single line.
                tv.SetSingleLine(Math.Max(MaxLines, MinLines) == 1);
                tv.SetMinLines(MinLines);
                tv.SetMaxLines((MaxLines > Math.Max(MinLines, 0)) ? MaxLines : int.MaxValue);
                return true;

            case nameof(Trimming):
                tv.Ellipsize = Trimming.ToTruncateAt();
                return true;

            case nameof(TextRotation):
                tv.Rotation = (float)TextRotation;
                return true;
        }

        return false;
    }


    protected float GetTextWidthNative(string text)
    {
        // GetTextLayout treats a width of 0 as no constraint, so this is the text's unwrapped
        // width.
        return GetTextLayout(text, 0).Width;
    }

    protected float GetTextHeightNative(string text, float width)
    {
        return GetTextLayout(text, width).Height;
    }

    protected void InvalidateLayoutCache()
    {
    }

    // Get Text's layout to see how will it be rendered with the width constraint (optional).
    private Layout GetTextLayout(string text, float width)
    {
        // Text size is FontSize (14 when 0) multiplied by the user's font scale. Any style other
        // than Normal is measured with the sans-serif-black face.
        TextPaintInstance.TextSize = ((FontSize == default) ? 14 : FontSize) * GetContext()!.Resources!.Configuration!.FontScale;
        if (FontStyle != FontStyle.Normal)
            TextPaintInstance.SetTypeface(Typeface.Create("sans-serif-black", TypefaceStyle.Normal));
        else
            TextPaintInstance.SetTypeface(Typeface.Default);

        // IsBoring returns metrics only for simple single-line text; for any other text the
        // desired width is measured instead.
        BoringLayout.Metrics? metrics = BoringLayout.IsBoring(text, TextPaintInstance);
        float desiredWidth = (metrics == null) ? Layout.GetDesiredWidth(text, TextPaintInstance) : float.NaN;
        // The width counts as unconstrained when it is NaN, zero or negative, or above 2147473647.
        bool hasNoWidthConstraint = (float.IsNaN(width) || width <= 0 || width > 2147473647f);

        // Try to make the single line layout
        // Can use android.text.BoringLayout? (width doesn't matter)
        // Can use android.text.StaticLayout without wrapping? (build with max width)
        Layout.Alignment align = Layout.Alignment.AlignNormal;
        // Align values not listed keep AlignNormal.
        switch (TextAlign)
        {
            case Align.Left: align = Layout.Alignment.AlignNormal; break;
            case Align.Right: align = Layout.Alignment.AlignOpposite; break;
            case Align.Middle: align = Layout.Alignment.AlignCenter; break;
        }
        // Text boxes and buttons use the simple break strategy; all other controls use the
        // high-quality one.
        Android.Text.BreakStrategy breaking = (this is VTextBox || this is VButton) ? Android.Text.BreakStrategy.Simple : Android.Text.BreakStrategy.HighQuality;

        if (metrics == null)
            if (hasNoWidthConstraint || (desiredWidth != float.NaN && desiredWidth <= width))
            {
                // Text that is not boring but fits is laid out at its desired width rounded up;
                // for example, 120.3 becomes 121.
                int w = (int)Math.Ceiling(desiredWidth);
                // Simple line breaking, hyphenation
                if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                    return new StaticLayout(text, TextPaintInstance, w, align, 1, 0, true);

                // Advanced line breaking, hyphenation
                StaticLayout.Builder builder = StaticLayout.Builder
                    .Obtain(text, 0, text.Length, TextPaintInstance, w)
                    .SetAlignment(align)
                    .SetLineSpacing(0, 1)
                    .SetIncludePad(true)
                    .SetBreakStrategy(breaking)
                    .SetHyphenationFrequency(HyphenationFrequency.None);
                // Builder options that exist only on newer API levels are set behind version
                // checks.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    builder.SetJustificationMode(JustificationMode.None);
                if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                    builder.SetUseLineSpacingFromFallbacks(true);
                return builder.Build();
            }

        // Boring text that fits gets a BoringLayout at its own width. Code past this point handles
        // text wider than width, wrapping it at width truncated to an int.
        if (metrics != null)
            if (hasNoWidthConstraint || metrics.Width <= width)
                return BoringLayout.Make(text, TextPaintInstance, Math.Max(metrics.Width, 0), align, 1, 0, metrics, true);

        // Need to wrap the text into multiline
        if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            return new StaticLayout(text, TextPaintInstance, (int)width, align, 1, 0, true);
        else
        {
            StaticLayout.Builder builder = StaticLayout.Builder
                .Obtain(text, 0, text.Length, TextPaintInstance, (int)width)
                .SetAlignment(align)
                .SetLineSpacing(0, 1)
                .SetIncludePad(true)
                .SetBreakStrategy(breaking)
                .SetHyphenationFrequency(HyphenationFrequency.None);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
                builder.SetUseLineSpacingFromFallbacks(true);
            return builder.Build();
        }
    }

    public override void OnDetachNative()
    {
        // The cached view reference is dropped before the base detach runs.
        _textView = null;
        base.OnDetachNative();
    }
}
