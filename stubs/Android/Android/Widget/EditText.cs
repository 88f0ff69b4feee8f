// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>An editable text field; focusable, with a selection (the cursor).</summary>
    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
            Init();
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Init();
        }

        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
            Init();
        }

        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            Init();
        }

        void Init()
        {
            Focusable = true;
            FocusableInTouchMode = true;
            Clickable = true;
            InputType = Android.Text.InputTypes.ClassText;
        }

        public int SelectionStart { get; private set; }

        public int SelectionEnd { get; private set; }

        internal override void OnTextSet(string value)
        {
            // Collapses the selection to the old end, capped at the new length. Android instead
            // puts the cursor at 0 after setText.
            SelectionStart = SelectionEnd = Math.Min(SelectionEnd, value.Length);
        }

        public void SetSelection(int index) => SetSelection(index, index);

        public void SetSelection(int start, int stop)
        {
            if (start < 0 || stop < 0 || start > Text.Length || stop > Text.Length)
                throw new Java.Lang.IndexOutOfBoundsException("setSpan (" + start + " ... " + stop + ") ends beyond length " + Text.Length);
            SelectionStart = start;
            SelectionEnd = stop;
        }

        public void SelectAll() => SetSelection(0, Text.Length);
    }
}
