using System;
using Synotec.Common.Utils;

namespace Synotec.Mobile.UI;

public abstract partial class VTextControl : VControl
{

    /// <summary>
    /// Initializes a new instance of the VTextControl class.
    /// </summary>
    public VTextControl()
    {
        _FontSize = AppConfig.Styles.FontSize_M;
        _FontColor = AppConfig.Styles.Color_TextDark;
        _Trimming = Trimming.End;

        // Text controls size themselves from their measured text unless the layout fixes the size.
        SelfSize = SelfSizeTextControl;
    }

    /// <summary>
    /// Calculates the width for single line text input
    /// </summary>
    /// <param name="w">Max width</param>
    protected bool ShouldSetWidth(float w = float.NaN)
    {
        // If the width of this control is set, don't set
        // If a width parameter (outside available width) is set, also don't set
        if (FlexEngine.IsSet(this.Flex.Width) || FlexEngine.IsSet(w))
            return false;

        // Height must be for single lined text, so if this control is the last component of a column, don't set the width
        if (Flex.AlignSelf == FlexAlign.Stretch && this.Parent!.Flex.Direction.In(FlexDirection.Column, FlexDirection.ColumnReverse))
            return false;

        return true;
    }

    /// <summary>
    /// Calculates the height for single line text input
    /// </summary>
    /// <param name="h">Max height</param>
    protected bool ShouldSetHeight(float h = float.NaN)
    {
        // If the height of this control is set, don't set.
        // If a height parameter (outside available width) is set, also don't set
        if (FlexEngine.IsSet(this.Flex.Height) || FlexEngine.IsSet(h))
            return false;

        // Height must be for single lined text, so if this control is in a row, don't auto set height.
        if (Flex.AlignSelf == FlexAlign.Stretch && this.Parent!.Flex.Direction.In(FlexDirection.Row, FlexDirection.RowReverse))
            return false;

        return true;
    }

    protected void SelfSizeTextControl(ref float w, ref float h)
    {
        // Measured width includes horizontal padding; the padding is taken off again below to get
        // the width the text wraps in.
        if (ShouldSetWidth(w))
            w = GetTextWidth() + Flex.Padding.Horizontal();

        if (ShouldSetHeight())
        {
            // Wraps at the content width; when width was not set above, w is whatever the layout
            // passed in.
            h = GetTextHeight(w - Flex.Padding.Horizontal());

            // Handling multi lines
            float singleLine = GetTextHeight();
            // MinLines raises the height to at least that many single lines, e.g. 3 lines of 20
            // gives at least 60.
            if (MinLines > 0)
                h = Math.Max(MinLines * singleLine, h);

            // MaxLines caps the height only when it is positive and not below MinLines, matching
            // the native max-lines rule.
            if (MaxLines > 0 && MaxLines >= MinLines)
                h = Math.Min(MaxLines * singleLine, h);

            h = h + Flex.Padding.Vertical();
        }
    }

    protected string _FontColor;
    /// <summary>
    /// Gets or sets font color for  the label text.
    /// </summary>
    public string FontColor
    {
        get
        {
            return FontColorFn == null ? _FontColor : FontColorFn(this);
        }
        set
        {
            AssignAndSet(ref _FontColor, value);
        }
    }

    public Func<VControl, string>? FontColorFn { get; set; }

    protected int _TextRotation;
    public int TextRotation
    {
        get
        {
            return TextRotationFn == null ? _TextRotation : TextRotationFn(this);
        }
        set
        {
            AssignAndSet(ref _TextRotation, value);
        }
    }

    public Func<VControl, int>? TextRotationFn { get; set; }



    protected int _FontSize = AppConfig.Styles.FontSize_M;
    /// <summary>
    /// Gets or sets the label's text sizein Device-Independed Pixel (DIP), which is a unit that closely maps to an inch on mobile devices. 
    /// </summary>
    public int FontSize
    {
        get
        {
            return FontSizeFn == null ? _FontSize : FontSizeFn(this);
        }
        set
        {
            // Zero, negative and unchanged sizes are ignored, so the size can never be cleared to
            // 0 through this setter.
            if (value <= 0 || _FontSize == value) return;
            // A positive explicit size replaces any computed FontSizeFn, otherwise the getter
            // would keep returning the function's value.
            if (value > 0) FontSizeFn = null;

            AssignAndSet(ref _FontSize, value);
        }
    }

    public Func<VControl, int>? FontSizeFn { get; set; }

    protected FontStyle _FontStyle;
    /// <summary>
    /// Gets or sets the label's text style. Should be set to either of the following values: Normal, Bold, Italic. The default is Normal.
    /// </summary>
    public FontStyle FontStyle
    {
        get
        {
            return FontStyleFn == null ? _FontStyle : FontStyleFn(this);
        }
        set
        {
            AssignAndSet(ref _FontStyle, value);
        }
    }

    public Func<VControl, FontStyle>? FontStyleFn { get; set; }

    protected string _Text;
    /// <summary>
    /// Gets or sets label's text content.
    /// </summary>
    public string Text
    {
        get
        {
            return TextFn == null ? _Text : TextFn(this);
        }
        set
        {
            // A changed text clears the cached width and height so the next measure recomputes
            // them.
            if (_Text != value)
                _cachedTextSize = null;
            AssignAndSet(ref _Text, value);
        }
    }

    public Func<VTextControl, string>? TextFn { get; set; }


    private Trimming _Trimming;
    /// <summary>
    /// Gets or sets the strategy for trimming. 
    /// </summary>
    [IgnoreState]
    public Trimming Trimming
    {
        get
        {
            return _Trimming;
        }
        set
        {
            AssignAndSet(ref _Trimming, value);
        }
    }


    private Align _TextAlign;
    /// <summary>
    /// Gets or sets the control's text alignment. 
    /// </summary>
    public Align TextAlign
    {
        get
        {
            return _TextAlign;
        }
        set
        {
            AssignAndSet(ref _TextAlign, value);
        }
    }


    protected int _minLines;
    /// <summary>
    /// Gets or sets the label minimum lines. The default is 0 = autosize. limit: 0...Int.Max
    /// </summary>
    public int MinLines
    {
        get
        {
            return _minLines;
        }
        set
        {
            AssignAndSet(ref _minLines, value);
        }
    }

    protected int _maxLines;
    /// <summary>
    /// Gets or sets the maximum lines the control should ever grow to.
    /// </summary>
    public int MaxLines
    {
        get
        {
            return _maxLines;
        }
        set
        {
            AssignAndSet(ref _maxLines, value);
        }
    }


    protected override bool PropertyNeedsLayout(string? propName)
    {
        // A text change needs a new layout pass because text controls size themselves from their
        // text.
        return base.PropertyNeedsLayout(propName) || propName == nameof(Text);
    }


    protected float[]? _cachedTextSize;

    /// <summary>
    /// Evaluate text's width with integer value. Cached for performace optimization.
    /// </summary>
    /// <returns>Width as an ceilinged integer</returns>
    protected float GetTextWidth()
    {
        InvalidateLayoutCache();
        // -1 marks an entry as not yet measured; index 0 holds the width, index 1 the height.
        _cachedTextSize ??= new[] { -1f, -1f };
        if (_cachedTextSize[0] > -1f)
            return _cachedTextSize[0];

        return _cachedTextSize[0] = GetTextWidthNative(Text ?? string.Empty) + 2; // 2 = Magic number for little bug in iOS
    }

    /// <summary>
    /// Evaluate the text height with the provided bounding box constraint.
    /// </summary>
    /// <param name="width">Text's bounding width constraint. </param>
    /// <returns>Height</returns>
    protected float GetTextHeight(float width = float.NaN)
    {
        InvalidateLayoutCache();
        _cachedTextSize ??= new[] { -1f, -1f };
        // A cached height is reused only when the requested width equals the value in slot 0, the
        // cached text width.
        if (_cachedTextSize[1] > -1 && _cachedTextSize[0] == width)
            return _cachedTextSize[1];

        // Review: always break a text if we don't know the container width, and also input size is bigger than the output font size.
        // VTextBoxes are interactive so no issue with size. Labels are not so the BestSize should be close or equal to what user expects.
        // So, iOS and UIEngine auto uses the breaking algorithm to perform best-fit.

        string text = Text.HasValue() && !float.IsNaN(width) ? Text : "A"; // When the text is unbreakable, run evaluation into a placeholder character.
        // Only the text's height at its own width is kept: the width the cache is read at.
        var keep = text == Text && width == _cachedTextSize[0];
        // An unset, zero, negative or int.MaxValue width becomes a very large finite width so the
        // layout code gets a usable number.
        width = (width == int.MaxValue || width <= 0 || float.IsNaN(width)) ? int.MaxValue - 1000 : width;
        width--; // for some reason Android must compensate minus 1 pixel here
        float h = GetTextHeightNative(text, width) + 1f; // for some reason Android must compensate plus 1 pixel here
        if (!keep)
            return h;
        // Clamps the result so the cached height stays a finite value.
        return _cachedTextSize[1] = h >= float.MaxValue ? float.MaxValue : h;
    }

}
