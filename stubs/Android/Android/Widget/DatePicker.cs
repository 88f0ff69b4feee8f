// Part of the stand-in for the Android platform API (no registry serves Mono.Android for .NET here).
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;

namespace Android.Widget
{
    /// <summary>Picks a date (month 0-based, as in Java); a change within MinDate..MaxDate calls the date-changed listener.</summary>
    public class DatePicker : FrameLayout
    {
        DateTime date = DateTime.Today;
        IOnDateChangedListener listener;
        long minDate = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        long maxDate = new DateTimeOffset(2100, 12, 31, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

        public DatePicker(Context context) : base(context)
        {
        }

        public DatePicker(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected DatePicker(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public int Year => date.Year;

        /// <summary>Month, 0-based.</summary>
        public int Month => date.Month - 1;

        public int DayOfMonth => date.Day;

        /// <summary>The selected date (setting it updates the picker, which calls the listener).</summary>
        public DateTime DateTime
        {
            get => date;
            set => UpdateDate(value.Year, value.Month - 1, value.Day);
        }

        public long MinDate
        {
            get => minDate;
            set
            {
                minDate = value;
                Clamp();
            }
        }

        public long MaxDate
        {
            get => maxDate;
            set
            {
                maxDate = value;
                Clamp();
            }
        }

        public bool CalendarViewShown { get; set; }

        public bool SpinnersShown { get; set; } = true;

        public void Init(int year, int monthOfYear, int dayOfMonth, IOnDateChangedListener onDateChangedListener)
        {
            date = Make(year, monthOfYear, dayOfMonth);
            Clamp(false);
            listener = onDateChangedListener;
        }

        public void SetOnDateChangedListener(IOnDateChangedListener onDateChangedListener) => listener = onDateChangedListener;

        /// <summary>Sets the date; when it changed, the listener gets it (the day as given, even past the month's end).</summary>
        public void UpdateDate(int year, int month, int dayOfMonth)
        {
            var requested = Make(year, month, dayOfMonth);
            if (requested == date)
                return;
            date = requested;
            Clamp(false);
            listener?.OnDateChanged(this, year, month, dayOfMonth);
        }

        static DateTime Make(int year, int month, int day)
        {
            year = Math.Clamp(year, 1, 9999);
            month = Math.Clamp(month, 0, 11);
            day = Math.Clamp(day, 1, DateTime.DaysInMonth(year, month + 1));
            return new DateTime(year, month + 1, day);
        }

        void Clamp(bool notify = true)
        {
            var min = DateTimeOffset.FromUnixTimeMilliseconds(minDate).UtcDateTime.Date;
            var max = DateTimeOffset.FromUnixTimeMilliseconds(maxDate).UtcDateTime.Date;
            var clamped = date < min ? min : date > max ? max : date;
            if (clamped == date)
                return;
            date = clamped;
            if (notify)
                listener?.OnDateChanged(this, date.Year, date.Month - 1, date.Day);
        }

        /// <summary>Called when the date changes.</summary>
        public interface IOnDateChangedListener : IJavaObject
        {
            void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth);
        }
    }
}
