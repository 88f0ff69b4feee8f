using System;
using Android.Content;

namespace SyneLix.UI;

/// <summary>
/// A one-row time picker: the time between an earlier and a later button that step by
/// minuteIntervals minutes (one when unset), staying on the same day. Each step reports the new
/// time through OnTimeChanged.
/// </summary>
public class HorizontalTimePicker : HorizontalStepPicker
{
    private const int MinutesPerDay = 24 * 60;
    private bool _display24Hour;

    public Action<DateTime> OnTimeChanged { get; set; }

    public int minuteIntervals { get; set; }

    public HorizontalTimePicker(Context context) : base(context)
    {
    }

    /// <summary>
    /// Shows the time as 13:05 rather than 1:05 PM when no text is given.
    /// </summary>
    public bool display24Hour
    {
        get => _display24Hour;
        set
        {
            _display24Hour = value;
            ShowText();
        }
    }

    /// <summary>
    /// Moves to the previous or next step of the interval, e.g. 10:07 with 15 minutes goes to
    /// 10:00 or 10:15; 23:45 goes on to 00:00 of the same day.
    /// </summary>
    protected override void Step(int direction)
    {
        var interval = Math.Max(1, minuteIntervals);
        var minutes = (int)SelectedDateTime.TimeOfDay.TotalMinutes;
        var onStep = minutes % interval == 0;
        minutes = direction < 0
            ? (onStep ? minutes - interval : minutes - minutes % interval)
            : minutes - minutes % interval + interval;
        minutes = (minutes % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
        var time = SelectedDateTime.Date.AddMinutes(minutes);
        SelectedDateTime = time;
        OnTimeChanged?.Invoke(time);
    }

    protected override string Format(DateTime value) => value.ToString(_display24Hour ? "HH:mm" : "h:mm tt");
}
