// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>A two-state button: Checked raises CheckedChange when it changes; a click toggles it.</summary>
    public abstract class CompoundButton : Button
    {
        bool isChecked;
        bool broadcasting;

        protected CompoundButton(Context context) : base(context)
        {
        }

        protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected CompoundButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        protected CompoundButton(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public virtual bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                if (broadcasting)
                    return;
                broadcasting = true;
                try
                {
                    checkedChange?.Invoke(this, new CheckedChangeEventArgs(isChecked));
                }
                finally
                {
                    broadcasting = false;
                }
            }
        }

        public virtual void Toggle() => Checked = !Checked;

        public override bool PerformClick()
        {
            Toggle();
            return base.PerformClick();
        }

        EventHandler<CheckedChangeEventArgs> checkedChange;

        public event EventHandler<CheckedChangeEventArgs> CheckedChange
        {
            add => checkedChange += value;
            remove => checkedChange -= value;
        }

        /// <summary>
        /// The tint is only stored in this stub, and nothing draws with it. Android applies it to
        /// the button's check drawable.
        /// </summary>
        public Android.Content.Res.ColorStateList ButtonTintList { get; set; }

        /// <summary>Checked state change data.</summary>
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }
}
