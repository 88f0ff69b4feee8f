// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Picks a time of day; each change of Hour or Minute raises TimeChanged. The minute is the value of the minute spinner inside.</summary>
    public class TimePicker : FrameLayout
    {
        /// <summary>The id of the minute spinner (the framework's internal id named "minute").</summary>
        internal const int MinuteId = 16909299;

        int hour = DateTime.Now.Hour;
        NumberPicker minutePicker;

        public TimePicker(Context context) : base(context)
        {
            AddMinutePicker();
        }

        public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            AddMinutePicker();
        }

        protected TimePicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            AddMinutePicker();
        }

        void AddMinutePicker()
        {
            minutePicker = new NumberPicker(Context) { Id = MinuteId, MaxValue = 59, Value = DateTime.Now.Minute };
            AddView(minutePicker);
        }

        public int Hour
        {
            get => hour;
            set
            {
                if (hour == value)
                    return;
                hour = value;
                Changed();
            }
        }

        public int Minute
        {
            get => minutePicker.Value;
            set
            {
                if (minutePicker.Value == value)
                    return;
                minutePicker.Value = value;
                Changed();
            }
        }

        public Java.Lang.Integer CurrentHour
        {
            get => new Java.Lang.Integer(hour);
            // A null hour sets 0 in this stub, unlike Android, where unboxing the null Integer
            // throws a NullPointerException.
            set => Hour = value?.IntValue() ?? 0;
        }

        public Java.Lang.Integer CurrentMinute
        {
            get => new Java.Lang.Integer(Minute);
            set => Minute = value?.IntValue() ?? 0;
        }

        public bool Is24HourView { get; private set; }

        /// <summary>
        /// A null argument gives false in this stub, unlike Android, which throws a
        /// NullPointerException when it unboxes the Boolean.
        /// </summary>
        public void SetIs24HourView(Java.Lang.Boolean is24HourView) => Is24HourView = is24HourView?.BooleanValue() ?? false;

        EventHandler<TimeChangedEventArgs> timeChanged;

        public event EventHandler<TimeChangedEventArgs> TimeChanged
        {
            add => timeChanged += value;
            remove => timeChanged -= value;
        }

        void Changed() => timeChanged?.Invoke(this, new TimeChangedEventArgs(this, hour, Minute));

        /// <summary>The time changed.</summary>
        public class TimeChangedEventArgs : EventArgs
        {
            public TimeChangedEventArgs(TimePicker view, int hourOfDay, int minute)
            {
                View = view;
                HourOfDay = hourOfDay;
                Minute = minute;
            }

            public TimePicker View { get; }

            public int HourOfDay { get; }

            public int Minute { get; }
        }
    }
}
