// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.StandIn;
using Android.Text;
using Android.Text.Method;
using Android.Text.Util;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    /// <summary>
    /// Shows (and, as EditText, edits) text. Setting Text applies the input filters and raises BeforeTextChanged,
    /// TextChanged and AfterTextChanged; OnEditorAction raises EditorAction. The wrap-content size is measured with the
    /// stand-in's text metrics (Android.StandIn.TextMeasure).
    /// </summary>
    public class TextView : View
    {
        string text = "";
        float textSize = 14f * Host.Density;
        IInputFilter[] filters = new IInputFilter[0];
        readonly Drawable[] compound = new Drawable[4];
        int maxLines = int.MaxValue, minLines;

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public TextView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>The text; setting it filters it, then raises the text-change events.</summary>
        public string Text
        {
            get => text;
            set => SetText(value);
        }

        public Java.Lang.ICharSequence TextFormatted
        {
            get => new Java.Lang.String(text);
            // Only the plain string is kept, so spans are lost both ways, whereas Android's
            // TextView stores and returns the spanned text.
            set => SetText(value?.ToString());
        }

        public int Length() => text.Length;

        void SetText(string value)
        {
            value ??= "";
            foreach (var f in filters)
            {
                var replaced = f.FilterFormatted(new Java.Lang.String(value), 0, value.Length, new Spanned(""), 0, 0);
                if (replaced != null)
                    value = replaced.ToString();
            }
            var old = text;
            beforeTextChanged?.Invoke(this, new TextChangedEventArgs(old, 0, old.Length, value.Length));
            text = value;
            OnTextSet(value);
            textChanged?.Invoke(this, new TextChangedEventArgs(value, 0, old.Length, value.Length));
            afterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new Editable(value)));
            RequestLayout();
        }

        internal virtual void OnTextSet(string value)
        {
        }

        public void Append(string more) => Text = text + more;

        public string Hint { get; set; }

        public InputTypes InputType { get; set; } = InputTypes.Null;

        public ITransformationMethod TransformationMethod { get; set; }

        public ImeAction ImeOptions { get; set; }

        public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;

        /// <summary>
        /// Stores the flags as given, whereas Android's TextView.setGravity fills in START and TOP
        /// when the horizontal or vertical part is missing.
        /// </summary>
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        /// <summary>Text size in pixels (default 14 sp).</summary>
        public virtual float TextSize
        {
            get => textSize;
            set => SetTextSize(ComplexUnitType.Sp, value);
        }

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            textSize = TypedValue.ApplyDimension(unit, size, Resources.DisplayMetrics);
            RequestLayout();
        }

        public Color CurrentTextColor { get; private set; } = Color.Black;

        public ColorStateList TextColors { get; private set; }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
            TextColors = ColorStateList.ValueOf(color);
        }

        /// <summary>
        /// A null list is taken and gives colour 0, whereas Android's setTextColor throws
        /// NullPointerException on null.
        /// </summary>
        public void SetTextColor(ColorStateList colors)
        {
            TextColors = colors;
            CurrentTextColor = new Color(colors?.DefaultColor ?? 0);
        }

        public void SetHintTextColor(Color color) => CurrentHintTextColor = color;

        public Color CurrentHintTextColor { get; private set; } = Color.Gray;

        public Typeface Typeface { get; set; } = Typeface.Default;

        public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = Typeface.Create(tf, style);

        /// <summary>
        /// Builds a new paint on each read, so changes made to it have no effect on this view,
        /// whereas Android's getPaint returns the view's own paint.
        /// </summary>
        public TextPaint Paint => new TextPaint(PaintFlags.AntiAlias) { TextSize = textSize, Color = CurrentTextColor };

        public int MinHeight { get; private set; }

        public int MinWidth { get; private set; }

        public void SetMinHeight(int minHeight) => MinHeight = minHeight;

        public void SetMinWidth(int minWidth) => MinWidth = minWidth;

        public void SetHeight(int pixels)
        {
            MinHeight = pixels;
            fixedHeight = pixels;
            RequestLayout();
        }

        public void SetWidth(int pixels)
        {
            MinWidth = pixels;
            fixedWidth = pixels;
            RequestLayout();
        }

        int fixedHeight = -1, fixedWidth = -1;

        public float LineSpacingExtra { get; private set; }

        public float LineSpacingMultiplier { get; private set; } = 1f;

        public void SetLineSpacing(float add, float mult)
        {
            LineSpacingExtra = add;
            LineSpacingMultiplier = mult;
        }

        public MatchOptions AutoLinkMask { get; set; }

        public bool LinksClickable { get; set; } = true;

        public ColorStateList LinkTextColors { get; private set; }

        public void SetLinkTextColor(ColorStateList colors) => LinkTextColors = colors;

        public void SetLinkTextColor(Color color) => LinkTextColors = ColorStateList.ValueOf(color);

        public IInputFilter[] GetFilters() => (IInputFilter[])filters.Clone();

        public void SetFilters(IInputFilter[] value) => filters = value == null ? new IInputFilter[0] : (IInputFilter[])value.Clone();

        public void SetSingleLine() => SetSingleLine(true);

        public void SetSingleLine(bool singleLine)
        {
            SingleLine = singleLine;
            // Turning single-line off leaves maxLines at 1 and does not touch
            // HorizontallyScrolling, whereas Android's setSingleLine(false) resets maxLines to
            // unlimited and stops horizontal scrolling.
            if (singleLine)
                maxLines = 1;
            RequestLayout();
        }

        public bool SingleLine { get; private set; }

        public void SetMaxLines(int lines)
        {
            maxLines = lines;
            RequestLayout();
        }

        public void SetMinLines(int lines)
        {
            minLines = lines;
            RequestLayout();
        }

        public void SetLines(int lines)
        {
            minLines = maxLines = lines;
            RequestLayout();
        }

        public int MaxLines => maxLines;

        public int MinLines => minLines;

        public TextUtils.TruncateAt Ellipsize { get; set; }

        public bool HorizontallyScrolling { get; private set; }

        public void SetHorizontallyScrolling(bool whether) => HorizontallyScrolling = whether;

        public bool TextIsSelectable { get; set; }

        public void SetTextIsSelectable(bool selectable) => TextIsSelectable = selectable;

        public Drawable[] GetCompoundDrawables() => (Drawable[])compound.Clone();

        public void SetCompoundDrawables(Drawable left, Drawable top, Drawable right, Drawable bottom)
        {
            compound[0] = left;
            compound[1] = top;
            compound[2] = right;
            compound[3] = bottom;
            RequestLayout();
        }

        public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom)
        {
            foreach (var d in new[] { left, top, right, bottom })
                d?.SetBounds(0, 0, Math.Max(0, d.IntrinsicWidth), Math.Max(0, d.IntrinsicHeight));
            SetCompoundDrawables(left, top, right, bottom);
        }

        public int CompoundDrawablePadding { get; set; }

        // ---- events ----

        EventHandler<TextChangedEventArgs> textChanged, beforeTextChanged;
        EventHandler<AfterTextChangedEventArgs> afterTextChanged;
        EventHandler<EditorActionEventArgs> editorAction;

        public event EventHandler<TextChangedEventArgs> TextChanged
        {
            add => textChanged += value;
            remove => textChanged -= value;
        }

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged
        {
            add => beforeTextChanged += value;
            remove => beforeTextChanged -= value;
        }

        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged
        {
            add => afterTextChanged += value;
            remove => afterTextChanged -= value;
        }

        public event EventHandler<EditorActionEventArgs> EditorAction
        {
            add => editorAction += value;
            remove => editorAction -= value;
        }

        /// <summary>The keyboard's action key: raises EditorAction (then, when unhandled, Next moves focus on).</summary>
        public virtual void OnEditorAction(ImeAction actionCode)
        {
            // Only raises EditorAction. When no handler takes it, nothing more happens here,
            // whereas Android's TextView moves focus for Next and Previous and hides the keyboard
            // for Done.
            if (editorAction != null)
            {
                var args = new EditorActionEventArgs(true, actionCode, null);
                editorAction(this, args);
                if (args.Handled)
                    return;
            }
        }

        // ---- measuring ----

        internal int LineCount(int width)
        {
            int inner = Math.Max(1, width - PaddingLeft - PaddingRight);
            var shown = text.Length > 0 ? text : Hint ?? "";
            int lines = SingleLine || HorizontallyScrolling ? 1 : TextMeasure.Wrap(shown, textSize, inner).Count;
            return Math.Max(Math.Max(1, minLines), Math.Min(maxLines, lines));
        }

        internal override int MeasureContentWidth(int available)
        {
            var shown = text.Length > 0 ? text : Hint ?? "";
            // Only the text or hint is counted, not the compound drawables or
            // CompoundDrawablePadding, whereas Android's TextView adds both to its wrap-content
            // size.
            int w = (int)Math.Ceiling(TextMeasure.Width(shown, textSize)) + PaddingLeft + PaddingRight;
            if (fixedWidth >= 0)
                return fixedWidth;
            return Math.Max(Math.Max(MinWidth, MinimumWidth), Math.Min(available, w));
        }

        internal override int MeasureContentHeight(int width)
        {
            if (fixedHeight >= 0)
                return fixedHeight;
            int lineHeight = (int)Math.Ceiling(TextMeasure.LineHeight(textSize) * LineSpacingMultiplier + LineSpacingExtra);
            int h = LineCount(width) * lineHeight + PaddingTop + PaddingBottom;
            return Math.Max(Math.Max(MinHeight, MinimumHeight), h);
        }

        public override string ToString() => base.ToString() + " \"" + text + "\"";

        /// <summary>Editor action data; Handled defaults to true.</summary>
        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }

            public bool Handled { get; set; }

            public ImeAction ActionId { get; }

            public KeyEvent Event { get; }
        }

        sealed class Spanned : Java.Lang.Object, ISpanned
        {
            readonly string s;

            public Spanned(string s)
            {
                this.s = s;
            }

            public int Length() => s.Length;

            public char CharAt(int index) => s[index];

            public override string ToString() => s;
        }

        sealed class Editable : Java.Lang.Object, IEditable
        {
            readonly string s;

            public Editable(string s)
            {
                this.s = s;
            }

            public int Length() => s.Length;

            public char CharAt(int index) => s[index];

            public override string ToString() => s;
        }
    }
}
