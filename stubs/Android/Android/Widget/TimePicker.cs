// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Picks a time of day; each change of Hour or Minute raises TimeChanged.</summary>
    public class TimePicker : FrameLayout
    {
        int hour = DateTime.Now.Hour, minute = DateTime.Now.Minute;

        public TimePicker(Context context) : base(context)
        {
        }

        public TimePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected TimePicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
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
            get => minute;
            set
            {
                if (minute == value)
                    return;
                minute = value;
                Changed();
            }
        }

        public Java.Lang.Integer CurrentHour
        {
            get => new Java.Lang.Integer(hour);
            set => Hour = value?.IntValue() ?? 0;
        }

        public Java.Lang.Integer CurrentMinute
        {
            get => new Java.Lang.Integer(minute);
            set => Minute = value?.IntValue() ?? 0;
        }

        public bool Is24HourView { get; private set; }

        public void SetIs24HourView(Java.Lang.Boolean is24HourView) => Is24HourView = is24HourView?.BooleanValue() ?? false;

        EventHandler<TimeChangedEventArgs> timeChanged;

        public event EventHandler<TimeChangedEventArgs> TimeChanged
        {
            add => timeChanged += value;
            remove => timeChanged -= value;
        }

        void Changed() => timeChanged?.Invoke(this, new TimeChangedEventArgs(this, hour, minute));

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
