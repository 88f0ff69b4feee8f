using System;
using Android.Content;

namespace SyneLix.UI;

/// <summary>
/// A one-row date picker: the date between a previous-day and a next-day button, kept between
/// MinDate and MaxDate (Unix milliseconds). Each step reports the new date through OnDateChanged.
/// </summary>
public class HorizontalDatePicker : HorizontalStepPicker
{
    public Action<DateTime> OnDateChanged { get; set; }

    public long MinDate { get; set; } = long.MinValue;

    public long MaxDate { get; set; } = long.MaxValue;

    public HorizontalDatePicker(Context context) : base(context)
    {
    }

    protected override void Step(int days)
    {
        var date = SelectedDateTime.AddDays(days);
        if (date.Date < FromUnixMilliseconds(MinDate).Date || date.Date > FromUnixMilliseconds(MaxDate).Date)
            return;
        SelectedDateTime = date;
        OnDateChanged?.Invoke(date);
    }

    protected override string Format(DateTime value) => value.ToString("d MMM yyyy");

    private static DateTime FromUnixMilliseconds(long milliseconds)
    {
        if (milliseconds <= DateTimeOffset.MinValue.ToUnixTimeMilliseconds())
            return DateTime.MinValue;
        if (milliseconds >= DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
            return DateTime.MaxValue;
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
    }
}
