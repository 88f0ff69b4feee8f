using System;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace SyneLix.UI;

/// <summary>
/// A one-row time picker: the time between an earlier and a later button that step by
/// minuteIntervals minutes (one when unset), staying on the same day. Each step reports the new
/// time through OnTimeChanged.
/// </summary>
public class HorizontalTimePicker : LinearLayout
{
    private const int MinutesPerDay = 24 * 60;
    private readonly Button _earlier;
    private readonly Button _later;
    private readonly FendavexTextView _label;
    private DateTime _selected = DateTime.Today;
    private string _text;
    private bool _display24Hour;

    public Action<DateTime> OnTimeChanged { get; set; }

    public int minuteIntervals { get; set; }

    public HorizontalTimePicker(Context context) : base(context)
    {
        Orientation = Orientation.Horizontal;
        SetGravity(GravityFlags.CenterVertical);
        _earlier = new Button(context) { Text = "<" };
        _label = new FendavexTextView(context) { Gravity = GravityFlags.Center };
        _later = new Button(context) { Text = ">" };
        _earlier.Click += (s, e) => Step(-1);
        _later.Click += (s, e) => Step(1);
        AddView(_earlier, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
        AddView(_label, new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent) { Weight = 1 });
        AddView(_later, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent));
        ShowText();
    }

    public DateTime SelectedDateTime
    {
        get => _selected;
        set
        {
            _selected = value;
            ShowText();
        }
    }

    /// <summary>
    /// The text shown for the time; empty shows the time itself.
    /// </summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value;
            ShowText();
        }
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

    public override bool Enabled
    {
        get => base.Enabled;
        set
        {
            base.Enabled = value;
            _earlier.Enabled = value;
            _later.Enabled = value;
        }
    }

    /// <summary>
    /// Moves to the previous or next step of the interval, e.g. 10:07 with 15 minutes goes to
    /// 10:00 or 10:15; 23:45 goes on to 00:00 of the same day.
    /// </summary>
    private void Step(int direction)
    {
        if (!Enabled)
            return;
        var interval = Math.Max(1, minuteIntervals);
        var minutes = (int)_selected.TimeOfDay.TotalMinutes;
        var onStep = minutes % interval == 0;
        minutes = direction < 0
            ? (onStep ? minutes - interval : minutes - minutes % interval)
            : minutes - minutes % interval + interval;
        minutes = (minutes % MinutesPerDay + MinutesPerDay) % MinutesPerDay;
        var time = _selected.Date.AddMinutes(minutes);
        SelectedDateTime = time;
        OnTimeChanged?.Invoke(time);
    }

    private void ShowText()
    {
        _label.Text = !string.IsNullOrEmpty(_text) ? _text : _selected.ToString(_display24Hour ? "HH:mm" : "h:mm tt");
    }
}
