// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Picks a number between MinValue and MaxValue (the value is kept in that range), optionally shown as the displayed values.</summary>
    public class NumberPicker : LinearLayout
    {
        int minValue, maxValue, value;
        string[] displayedValues;

        public NumberPicker(Context context) : base(context)
        {
        }

        public NumberPicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected NumberPicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int MinValue
        {
            get => minValue;
            set
            {
                if (value < 0)
                    throw new ArgumentException("minValue must be >= 0");
                minValue = value;
                if (minValue > this.value)
                    this.value = minValue;
            }
        }

        public int MaxValue
        {
            get => maxValue;
            set
            {
                if (value < 0)
                    throw new ArgumentException("maxValue must be >= 0");
                maxValue = value;
                if (maxValue < this.value)
                    this.value = maxValue;
            }
        }

        public int Value
        {
            get => value;
            set => this.value = Math.Min(Math.Max(value, minValue), maxValue);
        }

        /// <summary>The texts shown for MinValue, MinValue + 1... in place of the numbers (null: the numbers).</summary>
        public void SetDisplayedValues(string[] displayedValues) => this.displayedValues = displayedValues;

        public string[] GetDisplayedValues() => displayedValues;
    }
}
